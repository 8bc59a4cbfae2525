using ALNEVIO.RSProduction.Framework.UI;
using ALNEVIO.RSProduction.Framework.UI.Data;
using ALNEVIO.RSProduction.Framework.UI.Model;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.Event
{
    /// <summary>
    /// A base class for RSX events
    /// </summary>
    public class SystemEventBase : ISystemEvent
    {
        /// <summary>
        /// A subscriber can set Handled so that later handlers may skip the event; nothing here
        /// enforces that.
        /// </summary>
        public bool Handled
        {
            get;
            set;
        }
    }
}
