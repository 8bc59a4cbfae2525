/*
 * Base for the second, minute and hour events: it adds a settable DateAndTime to the Handled flag
 * from SystemEventBase.
 */
using System;
using ALNEVIO.RSProduction.Framework.UI;
using ALNEVIO.RSProduction.Framework.UI.Data;
using ALNEVIO.RSProduction.Framework.UI.Model;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.Event
{
    public class TimeEvent : SystemEventBase
    {
        public DateTime DateAndTime
        {
            get;
            set;
        }
    }
}
