/*
 * Works out OEE time and count totals for producing units over one or more intervals. Calculate
 * walks each interval and reads the unit's dynamic record collections (Shifts, CategorizedStops,
 * WorkTimes, Cycles, ProducingUnitScraps). It turns them into sorted period lists with Periods,
 * combines those with Intersect and Subtract, and sums their seconds. All intervals add into one
 * result, and approved units are derived only once at the end. Each overlapping work time also
 * gets its own CalculatedWorkTime through CalculateWorkTime. The internal period helpers are also
 * used by RSOEEIntervalGenerator and RSStopItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Utils;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    /// <summary>
    /// The OEE figures of producing units over periods, from the units' records: scheduled time
    /// from the shifts, stop time from the categorized stops (without the micro stops in
    /// StopDuration, and outside every work time in NoWorkTimeStopDuration), produced units from
    /// the cycles, scrapped and reworked units from the scraps, and the figures of each work time.
    /// Durations are in seconds.
    /// </summary>
    public class RSOEEDataItem : CalculatedUnitItem
    {
        public List<ProductionDataInterval> ProductionIntervals { get; set; } = new List<ProductionDataInterval>();
        public List<CalculatedWorkTime> CalculatedWorkTimes { get; set; } = new List<CalculatedWorkTime>();
        /// <summary>
        /// Shift seconds inside the intervals; this is summed before onlyScheduledTime narrows the
        /// period, so it is the same with or without that flag.
        /// </summary>
        public double ScheduledDuration_data { get; set; }
        public double StopDuration_data { get; set; }
        /// <summary>
        /// All active stop seconds in the period, micro stops included unless excludeMicroStops
        /// replaces it with StopDuration_data.
        /// </summary>
        public double TotalStopTimeDuration_data { get; set; }
        public double NoWorkTimeStopDuration_data { get; set; }

        /// <summary>
        /// The figures of a unit from start to end; onlyScheduledTime leaves out the time outside
        /// its shifts, excludeMicroStops its micro stops.
        /// </summary>
        public static RSOEEDataItem GetRSOEEDataItem(IRSProxyItem producingUnit, DateTime start, DateTime end, bool onlyScheduledTime, bool excludeMicroStops)
        {
            // Wraps the single range as one interval so both overloads share Calculate.
            var intervals = new List<ProductionDataInterval> { new ProductionDataInterval { ProducingUnit = producingUnit, IntervalStart = start, IntervalEnd = end } };
            return Calculate(intervals, onlyScheduledTime, excludeMicroStops);
        }

        public static RSOEEDataItem GetRSOEEDataItem(List<ProductionDataInterval> intervals, bool onlyScheduledTime = false)
        {
            // This overload never leaves out micro stops.
            return Calculate(intervals, onlyScheduledTime, false);
        }

        private static RSOEEDataItem Calculate(List<ProductionDataInterval> intervals, bool onlyScheduledTime, bool excludeMicroStops)
        {
            // Figures add up over the intervals, so two intervals that overlap count their common
            // time and units twice.
            var result = new RSOEEDataItem { ProductionIntervals = intervals };
            foreach (var interval in intervals)
            {
                dynamic unit = interval.ProducingUnit;
                // An open interval end is taken as the current time.
                var period = new List<(DateTime, DateTime)> { (interval.IntervalStart, interval.IntervalEnd ?? RSDateTime.Now) };
                var shifts = Intersect(Periods((object)unit.Shifts), period);
                if (onlyScheduledTime)
                    period = shifts;
                result.ScheduledDuration_data += Seconds(shifts);

                // Listed once because the stops are enumerated twice below.
                var stops = Active((object)unit.CategorizedStops).ToList();
                var stopPeriods = Intersect(Periods(stops), period);
                result.TotalStopTimeDuration_data += Seconds(stopPeriods);
                // Example: with MicroStopLimit 30, a closed stop lasting 20 s is micro and is left
                // out here but kept in TotalStopTimeDuration_data. A stop with no end is never
                // micro.
                result.StopDuration_data += Seconds(Intersect(Periods(stops.Where(s => !RSStopItem.IsMicroStopOf(s, unit))), period));
                // stopPeriods are already clipped to the period, so this adds stop time in the
                // period that no enabled work time covers.
                result.NoWorkTimeStopDuration_data += Seconds(Subtract(stopPeriods, Periods((object)unit.WorkTimes)));
                if (excludeMicroStops)
                    result.TotalStopTimeDuration_data = result.StopDuration_data;

                // Cycles and scraps are counted by timestamp in the period. Scheduled scraps are
                // those also inside the interval's shifts.
                CountUnits(result, unit, period, shifts);
                foreach (var workTime in Active((object)unit.WorkTimes))
                {
                    var overlap = Intersect(Periods(new[] { workTime }), period);
                    // Work times that don't reach into the period are skipped. A work time that
                    // overlaps two intervals gets one entry per interval.
                    if (Seconds(overlap) > 0)
                        result.CalculatedWorkTimes.Add(CalculateWorkTime(workTime, unit, overlap, shifts));
                }
            }
            // Example: 100 produced, 8 scrapped and 2 reworked give 90. 5 produced and 8 scrapped
            // give 0, not −3.
            result.ApprovedUnits_Total_data = Math.Max(0, result.ProducedUnits_Total_data - result.ScrappedUnits_Total_data - result.ReworkedUnits_Total_data);
            return result;
        }

        /// <summary>
        /// A work time's figures over part of it. Its own scraps are shared out by production time;
        /// its figures over the whole of it are kept in its OEE field.
        /// </summary>
        private static CalculatedWorkTime CalculateWorkTime(dynamic workTime, dynamic unit, List<(DateTime, DateTime)> overlap, List<(DateTime, DateTime)> shifts)
        {
            // The work time's own full span, not clipped to the interval.
            var whole = Periods(new[] { workTime });
            // No whole production time is passed, so the share is 1 and the work time's own scraps
            // count in full for the whole item.
            var wholeItem = CalculateUnits(workTime, unit, whole, Intersect(Periods((object)unit.Shifts), whole));
            if (TypeHelper.PropertyExists(workTime, "OEE"))
                TypeHelper.SetField(workTime, "_OEE", wholeItem);
            // Passing the whole production time makes the work-time scraps count only by the
            // overlap's share of it.
            return CalculateUnits(workTime, unit, overlap, shifts, wholeItem.ProductionTimeDuration_data);
        }

        private static CalculatedWorkTime CalculateUnits(dynamic workTime, dynamic unit, List<(DateTime, DateTime)> period, List<(DateTime, DateTime)> shifts, double wholeProductionTime = 0)
        {
            // All active stops of the unit, unclipped; Subtract only takes away the parts that
            // overlap the period.
            var stops = Periods(Active((object)unit.CategorizedStops));
            var item = new CalculatedWorkTime
            {
                WorkTime = workTime,
                ProductionTimeDuration_data = Seconds(Subtract(period, stops))
            };
            CountUnits(item, unit, period, shifts);
            // Example: whole production 3600 s and overlap production 900 s give a share of 0.25,
            // so a work-time scrap of 8 adds 2.
            double share = wholeProductionTime > 0 ? item.ProductionTimeDuration_data / wholeProductionTime : 1;
            // This is the overlap's production time inside shifts, divided by the whole production
            // time (not by the whole scheduled time).
            double scheduledShare = wholeProductionTime > 0 ? Seconds(Subtract(Intersect(period, shifts), stops)) / wholeProductionTime : 1;
            // Work-time scraps come on top of the unit scraps already counted by CountUnits, and
            // they are not split by Reworked.
            foreach (var scrap in Active((object)workTime.ProducingUnitWorkTimeScraps))
            {
                item.ScrappedUnits_Total_data += (double)scrap.Quantity * share;
                item.ScrappedUnits_Scheduled_data += (double)scrap.Quantity * scheduledShare;
            }
            item.ApprovedUnits_Total_data = Math.Max(0, item.ProducedUnits_Total_data - item.ScrappedUnits_Total_data - item.ReworkedUnits_Total_data);
            return item;
        }

        /// <summary>
        /// Adds the unit's cycles and scraps stamped within the period.
        /// </summary>
        private static void CountUnits(CalculatedUnitItem item, dynamic unit, List<(DateTime, DateTime)> period, List<(DateTime, DateTime)> shifts)
        {
            // Contains is half-open: a cycle stamped at the period start counts, one stamped
            // exactly at its end does not. A null timestamp never counts.
            foreach (var cycle in Active((object)unit.Cycles).Where(c => Contains(period, c.TimeStamp)))
                item.ProducedUnits_Total_data += (double)cycle.Quantity;
            foreach (var scrap in Active((object)unit.ProducingUnitScraps).Where(s => Contains(period, s.TimeStamp)))
            {
                // Reworked scraps only count as reworked, never as scrapped or scheduled.
                if (scrap.Reworked)
                    item.ReworkedUnits_Total_data += (double)scrap.Quantity;
                else
                {
                    item.ScrappedUnits_Total_data += (double)scrap.Quantity;
                    if (Contains(shifts, scrap.TimeStamp))
                        item.ScrappedUnits_Scheduled_data += (double)scrap.Quantity;
                }
            }
        }

        internal static IEnumerable<dynamic> Active(object records)
        {
            // A null collection gives no records. Disabled records are dropped.
            return ((IEnumerable<IRSProxyItem>)records ?? Enumerable.Empty<IRSProxyItem>()).Where(r => !r.Disabled).Cast<dynamic>();
        }

        /// <summary>
        /// The records' periods (IntervalStart to IntervalEnd, an open end being now), merged.
        /// </summary>
        internal static List<(DateTime, DateTime)> Periods(object records)
        {
            // Records without IntervalStart are skipped, and an open end is taken as now.
            var periods = new List<(DateTime Start, DateTime End)>();
            foreach (dynamic record in (IEnumerable<object>)records ?? Enumerable.Empty<object>())
            {
                if (!record.Disabled && record.IntervalStart != null)
                    periods.Add(((DateTime)record.IntervalStart, (DateTime)(record.IntervalEnd ?? RSDateTime.Now)));
            }
            var merged = new List<(DateTime, DateTime)>();
            // Empty or reversed periods are dropped. Sorted periods that overlap or touch join the
            // last merged one. Example: 8–10, 9–12, 12–13, 14–15 give 8–13 and 14–15.
            foreach (var p in periods.Where(p => p.End > p.Start).OrderBy(p => p.Start))
            {
                if (merged.Count > 0 && p.Start <= merged[merged.Count - 1].Item2)
                    merged[merged.Count - 1] = (merged[merged.Count - 1].Item1, p.End > merged[merged.Count - 1].Item2 ? p.End : merged[merged.Count - 1].Item2);
                else
                    merged.Add((p.Start, p.End));
            }
            return merged;
        }

        /// <summary>
        /// Clips every pair of periods. Example: a 8–12 and b 10–14 give 10–12. The result is
        /// sorted but not merged, so overlapping inputs can give overlapping pieces.
        /// </summary>
        internal static List<(DateTime, DateTime)> Intersect(List<(DateTime Start, DateTime End)> a, List<(DateTime Start, DateTime End)> b)
        {
            var result = new List<(DateTime, DateTime)>();
            foreach (var x in a)
            {
                foreach (var y in b)
                {
                    DateTime start = x.Start > y.Start ? x.Start : y.Start, end = x.End < y.End ? x.End : y.End;
                    if (end > start)
                        result.Add((start, end));
                }
            }
            return result.OrderBy(p => p.Item1).ToList();
        }

        /// <summary>
        /// Cuts each b period out of each piece of a, keeping the left and right remainders.
        /// Example: 8–12 minus 9–10 gives 8–9 and 10–12. A b period that doesn't overlap leaves the
        /// piece whole. b need not be sorted.
        /// </summary>
        internal static List<(DateTime, DateTime)> Subtract(List<(DateTime Start, DateTime End)> a, List<(DateTime Start, DateTime End)> b)
        {
            var result = new List<(DateTime, DateTime)>();
            foreach (var x in a)
            {
                var pieces = new List<(DateTime Start, DateTime End)> { x };
                foreach (var y in b)
                {
                    pieces = pieces.SelectMany(p => new[] { (p.Start, y.Start < p.End ? y.Start : p.End), (y.End > p.Start ? y.End : p.Start, p.End) })
                        .Where(p => p.Item2 > p.Item1).ToList();
                }
                result.AddRange(pieces.Select(p => (p.Start, p.End)));
            }
            return result;
        }

        internal static double Seconds(List<(DateTime Start, DateTime End)> periods)
        {
            // Overlapping periods would be counted twice, so callers pass merged or clipped lists.
            return periods.Sum(p => (p.End - p.Start).TotalSeconds);
        }

        private static bool Contains(List<(DateTime Start, DateTime End)> periods, dynamic time)
        {
            // The period end is excluded, so a time on the boundary of two adjacent periods
            // belongs to the later one.
            return time != null && periods.Any(p => (DateTime)time >= p.Start && (DateTime)time < p.End);
        }
    }
}
