/*
 * Splits a prepared unit's periods into consecutive pieces at every start and end of its stops,
 * work times and shifts, so no boundary falls inside a piece. Each piece is labelled by sampling
 * its midpoint: the first stop that covers it, the work times that cover it, and whether a shift
 * covers it. The period handling comes from the RSOEEDataItem helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    /// <summary>
    /// Cuts a unit's prepared periods within start to end at every start and end of its shifts,
    /// stops and work times.
    /// </summary>
    public static class RSOEEIntervalGenerator
    {
        public static List<PreparedIntervalDataItem> GenerateOEEIntervals(PreparedProductionDataItem prepared, DateTime start, DateTime end)
        {
            var unit = prepared.ProducingUnit;
            // The prepared periods are clipped to start–end.
            var periods = RSOEEDataItem.Intersect(prepared.Periods, new List<(DateTime, DateTime)> { (start, end) });
            // Without IncludeStops there are no stop cuts, and every piece has a null Category.
            var stops = prepared.IncludeStops ? RSOEEDataItem.Active((object)unit.CategorizedStops).ToList() : new List<dynamic>();
            var workTimes = RSOEEDataItem.Active((object)unit.WorkTimes).ToList();
            var shifts = RSOEEDataItem.Periods((object)unit.Shifts);

            // A sorted set, so a time that bounds several records is one cut.
            var cuts = new SortedSet<DateTime>();
            foreach (var record in stops.Concat(workTimes))
            {
                // Each record's own periods are taken separately, so the bounds of overlapping
                // records all become cuts.
                foreach (var (from, to) in RSOEEDataItem.Periods(new[] { record }))
                {
                    cuts.Add(from);
                    cuts.Add(to);
                }
            }
            foreach (var (from, to) in shifts)
            {
                cuts.Add(from);
                cuts.Add(to);
            }

            var items = new List<PreparedIntervalDataItem>();
            foreach (var (from, to) in periods)
            {
                // Only cuts strictly inside the period are used. Example: period 8–12 with cuts 7,
                // 9, 10 and 12 gives bounds 8, 9, 10, 12, and so pieces 8–9, 9–10 and 10–12.
                var bounds = new[] { from }.Concat(cuts.Where(c => c > from && c < to)).Append(to).ToList();
                for (int i = 0; i + 1 < bounds.Count; i++)
                {
                    // No cut lies inside a piece, so a record covering its midpoint covers the
                    // whole piece.
                    DateTime middle = bounds[i] + TimeSpan.FromTicks((bounds[i + 1] - bounds[i]).Ticks / 2);
                    items.Add(new PreparedIntervalDataItem
                    {
                        IntervalStart = bounds[i],
                        IntervalEnd = bounds[i + 1],
                        Category = stops.FirstOrDefault(s => Covers(s, middle)),
                        WorkTimes = workTimes.Where(w => Covers(w, middle)).ToList(),
                        HasSchedule = shifts.Any(s => s.Item1 <= middle && middle < s.Item2)
                    });
                }
            }
            return items;
        }

        private static bool Covers(dynamic record, DateTime time)
        {
            return RSOEEDataItem.Periods(new[] { record }).Any(p => p.Item1 <= time && time < p.Item2);
        }
    }
}
