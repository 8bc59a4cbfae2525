using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Framework.Data.Model
{
    /// <summary>
    /// The records that reports read, by entity type, kept in step with the model.
    /// </summary>
    public interface IReportModelCache
    {
        void AddItem(IRSProxyItem item, bool update = false);
        void AddItems(List<IRSProxyItem> items);
        void RemoveItemDeferred(IRSProxyItem item);
    }
}
