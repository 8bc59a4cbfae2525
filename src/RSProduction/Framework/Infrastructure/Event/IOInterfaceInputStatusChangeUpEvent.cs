/*
 * Event data for an upward status change of an IO interface input, holding the input proxy item
 * and a time stamp.
 */
using ALNEVIO.RSProduction.Framework.Data.Model;
using System;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.Event
{
    public class IOInterfaceInputStatusChangeUpEvent : SystemEventBase
    {
        public IRSProxyItem IOInterfaceInput
        {
            get;
            set;
        }

        public DateTime TimeStamp
        {
            get;
            set;
        }
    }
}
