/*
 * Event data for an input's down-flank change: the input proxy item, this change's TimeStamp, a
 * LastTimeStamp and a Cycles count. All are plain settable properties that the raiser fills.
 */
using ALNEVIO.RSProduction.Framework.Data.Model;
using System;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.Event
{
    public class IOInterfaceInputDownFlankChangeEvent : SystemEventBase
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

        public DateTime LastTimeStamp
        {
            get;
            set;
        }

        public long Cycles
        {
            get;
            set;
        }
    }
}
