using System;
using System.Collections.Generic;
using System.Linq;
using DataRepositoryShared.Data;
using ALNEVIO.RSProduction.Framework.Data.Model;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    /// <summary>
    /// A stop of a producing unit within a calculated period: the part of a categorized stop that
    /// lies in the period, its category (the stop's reason, none when it is uncategorized), and
    /// whether the whole stop is shorter than the unit's micro-stop limit (MicroStopLimit seconds).
    /// </summary>
    public class RSStopItem : RSProxyItem
    {
        public RSStopItem()
            : base(new RSEntity())
        {
        }

        public dynamic Stop { get; set; }
        public DateTime IntervalStart { get; set; }
        public DateTime IntervalEnd { get; set; }
        public bool IsMicroStop { get; set; }

        /// <summary>
        /// Seconds of the stop within the period.
        /// </summary>
        public double Duration
        {
            get { return (IntervalEnd - IntervalStart).TotalSeconds; }
        }

        public dynamic Category
        {
            get { return Stop?.StopReason; }
        }

        public dynamic StopReasonColor
        {
            get { return Category?.Color; }
        }

        public string StopReasonCaption
        {
            get { return Category?.Caption; }
        }

        /// <summary>
        /// The stops of each interval's unit, cut to the interval.
        /// </summary>
        public static List<RSStopItem> GetRSStopItemsInProductionIntervals(List<ProductionDataInterval> intervals)
        {
            var items = new List<RSStopItem>();
            foreach (var interval in intervals)
            {
                var period = new List<(DateTime, DateTime)> { (interval.IntervalStart, interval.IntervalEnd ?? RSDateTime.Now) };
                foreach (var stop in RSOEEDataItem.Active((object)interval.ProducingUnit.CategorizedStops))
                {
                    foreach (var (start, end) in RSOEEDataItem.Intersect(RSOEEDataItem.Periods(new[] { stop }), period))
                        items.Add(new RSStopItem { Stop = stop, IntervalStart = start, IntervalEnd = end, IsMicroStop = IsMicroStopOf(stop, interval.ProducingUnit) });
                }
            }
            return items;
        }

        /// <summary>
        /// The stops of a unit from start to end, cut to that period: none shorter than
        /// minimumDuration seconds, only those with a reason or only those without, micro stops
        /// and disabled stops when asked for, and only the parts within the shifts when asked for.
        /// </summary>
        public static IEnumerable<RSStopItem> GetRSStopItemsInIntervalList(dynamic producingUnit, DateTime start, DateTime end, double minimumDuration,
            bool onlyCategorized, bool includeMicroStops, bool onlyUncategorized, bool includeDisabled, bool onlyScheduled)
        {
            var period = new List<(DateTime, DateTime)> { (start, end) };
            if (onlyScheduled)
                period = RSOEEDataItem.Intersect(RSOEEDataItem.Periods((object)producingUnit.Shifts), period);
            var items = new List<RSStopItem>();
            foreach (dynamic stop in (IEnumerable<IRSProxyItem>)producingUnit.CategorizedStops)
            {
                if ((stop.Disabled && !includeDisabled) || stop.IntervalStart == null)
                    continue;
                bool micro = IsMicroStopOf(stop, producingUnit);
                if ((micro && !includeMicroStops) || (onlyCategorized && stop.StopReason == null) || (onlyUncategorized && stop.StopReason != null))
                    continue;
                var stopPeriod = new List<(DateTime, DateTime)> { ((DateTime)stop.IntervalStart, (DateTime)(stop.IntervalEnd ?? RSDateTime.Now)) };
                foreach (var (from, to) in RSOEEDataItem.Intersect(stopPeriod, period))
                {
                    if ((to - from).TotalSeconds >= minimumDuration)
                        items.Add(new RSStopItem { Stop = stop, IntervalStart = from, IntervalEnd = to, IsMicroStop = micro });
                }
            }
            return items;
        }

        internal static bool IsMicroStopOf(dynamic stop, dynamic producingUnit)
        {
            return stop.IntervalEnd != null && ((DateTime)stop.IntervalEnd - (DateTime)stop.IntervalStart).TotalSeconds < (double)producingUnit.MicroStopLimit;
        }
    }
}
