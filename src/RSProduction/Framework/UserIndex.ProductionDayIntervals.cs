/*
 * Clips each of a producing unit's shifts to the window from dayStart to dayEnd and returns the
 * overlapping parts as production intervals, ordered by shift start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Xml.Serialization;

namespace ALNEVIO.RSProduction.Framework {
    public partial class UserIndex {
        public List<ALNEVIO.RSProduction.Data.Client.Model.ProductionDataInterval> GetProductionDayIntervals(DateTime dayStart, DateTime dayEnd, dynamic producingUnit) {
            List<ALNEVIO.RSProduction.Data.Client.Model.ProductionDataInterval> results = new List<ALNEVIO.RSProduction.Data.Client.Model.ProductionDataInterval>();

            // Keeps only shifts with both bounds set, positive length and some overlap with the
            // window; touching at an edge does not count, because both comparisons are strict.
            List<dynamic> shifts = (producingUnit.Shifts as IEnumerable<dynamic>).Where(x => x.IntervalStart != null && x.IntervalEnd != null && x.IntervalStart < x.IntervalEnd && x.IntervalStart < dayEnd && x.IntervalEnd > dayStart).OrderBy(x => x.IntervalStart).ToList();

            DateTime intervalStart, intervalEnd;
            ALNEVIO.RSProduction.Data.Client.Model.ProductionDataInterval interval;

            foreach (var shift in shifts) {
                // Clamps the shift to the window, so a 06:00–14:00 shift in a 08:00–12:00 window
                // becomes 08:00–12:00.
                intervalStart = (DateTime)((shift.IntervalStart > dayStart) ? shift.IntervalStart : dayStart);
                intervalEnd = (DateTime)((shift.IntervalEnd < dayEnd) ? shift.IntervalEnd : dayEnd);
                // Adds only pieces that still have positive length after clamping.
                if (intervalStart < intervalEnd) {
                    interval = new ALNEVIO.RSProduction.Data.Client.Model.ProductionDataInterval();
                    interval.ProducingUnit = producingUnit;
                    interval.IntervalStart = intervalStart;
                    interval.IntervalEnd = intervalEnd;
                    results.Add(interval);
                }
            }

            // Returns an empty list when no shift overlaps the window.
            return results;
        }
    }
}
