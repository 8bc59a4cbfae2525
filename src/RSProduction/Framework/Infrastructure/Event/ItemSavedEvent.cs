/*
 * A ModelEvent that adds an IsNew flag to the inherited Item and Change.
 */
using ALNEVIO.RSProduction.Framework.Data.Model;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.Event
{
    public class ItemSavedEvent : ModelEvent
    {
        public bool IsNew
        {
            get;
            set;
        }
    }
}
