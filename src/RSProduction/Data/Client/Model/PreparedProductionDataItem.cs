using System;
using System.Collections.Generic;
using System.Linq;
using ALNEVIO.RSProduction.Framework.Data.Model;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    /// <summary>
    /// The periods of a producing unit prepared for the OEE intervals: the intervals asked for,
    /// cut to the unit's shifts when only the scheduled time counts, and whether its stops are
    /// taken into account.
    /// </summary>
    public class PreparedProductionDataItem
    {
        public dynamic ProducingUnit { get; set; }
        public List<(DateTime Start, DateTime End)> Periods { get; set; }
        public bool IncludeStops { get; set; }

        public static PreparedProductionDataItem PrepareDataUsingReportModel(IRSProxyItem producingUnit, List<ProductionDataInterval> intervals, IDataModel model,
            IReportModelCache reportModel, bool includeStops, bool onlyScheduledTime)
        {
            var periods = intervals.Select(i => (i.IntervalStart, i.IntervalEnd ?? RSDateTime.Now)).ToList();
            if (onlyScheduledTime)
                periods = RSOEEDataItem.Intersect(RSOEEDataItem.Periods((object)((dynamic)producingUnit).Shifts), periods);
            return new PreparedProductionDataItem { ProducingUnit = producingUnit, Periods = periods, IncludeStops = includeStops };
        }
    }
}
