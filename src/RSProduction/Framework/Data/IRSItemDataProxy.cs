using System.Collections.Generic;
using DataRepositoryShared.Data;
using DataRepositoryShared.Syncronization;
using ALNEVIO.RSProduction.Framework.Data.Model;

namespace ALNEVIO.RSProduction.Framework.Data
{
    /// <summary>
    /// Builds the proxy classes of the entity types and the proxies of records.
    /// </summary>
    public interface IRSItemDataProxy
    {
        void BuildTypeCache(List<RSMetaEntity> definitions);

        /// <summary>
        /// The proxy of a record, or null when its entity type is not known.
        /// </summary>
        IRSProxyItem CreateInstance(RSEntity entity);
    }
}
