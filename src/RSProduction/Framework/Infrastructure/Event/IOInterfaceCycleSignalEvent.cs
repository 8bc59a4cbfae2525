/*
 * Event data holding an IO interface input proxy item and the time stamp of a cycle signal, plus
 * the inherited Handled flag.
 */
using ALNEVIO.RSProduction.Framework.Data.Model;
using System;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.Event
{
    public class IOInterfaceCycleSignalEvent : SystemEventBase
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
