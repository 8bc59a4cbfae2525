/*
 * A system event naming a target page proxy item, with a Duration stored as a double; its unit is
 * not fixed here.
 */
using ALNEVIO.RSProduction.Framework.Data.Model;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.Event
{
    public class SwitchViewEvent : SystemEventBase
    {
        public IRSProxyItem Page
        {
            get;
            set;
        }

        public double Duration
        {
            get;
            set;
        }
    }
}
