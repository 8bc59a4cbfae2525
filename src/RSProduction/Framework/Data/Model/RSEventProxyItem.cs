using DataRepositoryShared.Data;
using ALNEVIO.RSProduction.Framework.Infrastructure.Event;

namespace ALNEVIO.RSProduction.Framework.Data.Model
{
    /// <summary>
    /// The proxy of a record whose type is an event: it can be raised through the event dispatcher.
    /// </summary>
    public class RSEventProxyItem : RSProxyItem, ISystemEvent
    {
        public RSEventProxyItem(RSEntity entity)
            : base(entity)
        {
        }

        public bool Handled { get; set; }
    }
}
