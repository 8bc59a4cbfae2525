/*
 * Base event for model changes, carrying the affected proxy item and a ChangeBase; the item added,
 * removed, saved and synced events derive from it.
 */
using ALNEVIO.RSProduction.Framework.Data.Model;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.Event
{
    public class ModelEvent : SystemEventBase
    {
        public IRSProxyItem Item
        { 
            get; 
            set; 
        }

        public DataRepositoryShared.Syncronization.ChangeBase Change
        {
            get;
            set;
        }
    }
}
