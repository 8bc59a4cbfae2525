/*
 * Stop and scheduled durations are both read from an OEE data item built for the producing unit
 * over the given start-to-end window. Each method builds that item separately and turns one of its
 * second counts into a TimeSpan.
 */
#region

using System;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Data.Client.Model;

#endregion

namespace ALNEVIO.RSProduction.Framework.Model
{
    public partial class DataExtractor : IDataExtractor
    {
        #region Methods

        public TimeSpan GetStopTime(IRSProxyItem producingUnit, IDataModel model, DateTime startTime, DateTime endTime)
        {
            RSOEEDataItem oee = RSOEEDataItem.GetRSOEEDataItem(producingUnit, startTime, endTime, false, false);
            // The stop duration is held as seconds, so a value of 90 becomes 00:01:30.
            return TimeSpan.FromSeconds(oee.StopDuration_data);
        }

        public TimeSpan GetScheduledTime(IRSProxyItem producingUnit, IDataModel model, DateTime startTime, DateTime endTime)
        {
            RSOEEDataItem oee = RSOEEDataItem.GetRSOEEDataItem(producingUnit, startTime, endTime, false, false);
            // The scheduled duration is also in seconds and is converted the same way.
            return TimeSpan.FromSeconds(oee.ScheduledDuration_data);
        }

        #endregion
    }
}
