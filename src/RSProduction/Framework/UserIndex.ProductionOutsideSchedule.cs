namespace ALNEVIO.RSProduction.Framework
{
    using System;
    using System.Collections.Generic;
    using System.Dynamic;
    using System.Linq;
    using ALNEVIO.RSProduction.Data.Client.Model;

    /// <summary>
    /// Provides some user-related data manipulation methods. 
    /// </summary>
    public partial class UserIndex
    {
        /// <summary>
        /// Calculates the amount produced outside the scheduled shifts and the amount produced within the shifts but without work time.
        /// </summary>
        /// <returns>The calculated result (as dynamic object).</returns>
        public dynamic CalculateProductionOutsideOrderOnSchedule(List<ProductionDataInterval> dataIntervals)
        {
            // A list to store the intervals that are within the current shifts.
            List<ProductionDataInterval> inShiftIntervals = new List<ProductionDataInterval>();

            // A list to store the intervals that are outside the current shifts.
            List<ProductionDataInterval> outsideShiftIntervals = new List<ProductionDataInterval>();

            // Split the intervals into parts within and outside the shifts.
            foreach (ProductionDataInterval interval in dataIntervals)
            {
                // Cursor marking how far the interval has been split so far; it only moves
                // forward, so shifts sorted by start never produce overlapping pieces.
                DateTime intervalStart = interval.IntervalStart;

                // Get all shifts for the current unit.
                List<dynamic> shifts = (interval.ProducingUnit.Shifts as IEnumerable<dynamic>).Where(x => x.IntervalStart != null && x.IntervalEnd != null
                    && x.IntervalStart < x.IntervalEnd && x.IntervalStart < interval.IntervalEnd && x.IntervalEnd > interval.IntervalStart).OrderBy(x => x.IntervalStart).ToList();

                // With no overlapping shift the whole interval lies outside the schedule.
                if (shifts.Count > 0)
                {
                    // Set the itervals for every section.
                    foreach (dynamic item in shifts)
                    {
                        ProductionDataInterval inShiftInterval = new ProductionDataInterval();
                        inShiftInterval.ProducingUnit = interval.ProducingUnit;

                        // Time from the cursor up to a later shift start lies outside the
                        // schedule. Example: interval 06:00-14:00 with shift 08:00-16:00 gives the
                        // gap 06:00-08:00.
                        if (item.IntervalStart > intervalStart)
                        {
                            ProductionDataInterval gapInterval = new ProductionDataInterval();
                            gapInterval.ProducingUnit = interval.ProducingUnit;
                            gapInterval.IntervalStart = intervalStart;
                            gapInterval.IntervalEnd = item.IntervalStart;
                            outsideShiftIntervals.Add(gapInterval);
                            intervalStart = gapInterval.IntervalEnd.Value;
                        }

                        inShiftInterval.IntervalStart = intervalStart;

                        // Fails when an earlier shift already covers past this shift's end, so
                        // overlapping shifts are not counted twice.
                        if (item.IntervalEnd > intervalStart)
                        {
                            // The in-shift piece is clipped to the interval end; in the example it
                            // becomes 08:00-14:00, not 08:00-16:00.
                            if (item.IntervalEnd > interval.IntervalEnd)
                            {
                                inShiftInterval.IntervalEnd = interval.IntervalEnd;
                            }
                            else
                            {
                                inShiftInterval.IntervalEnd = item.IntervalEnd;
                            }

                            inShiftIntervals.Add(inShiftInterval);
                            intervalStart = inShiftInterval.IntervalEnd.Value;
                        }

                        // Once the cursor reaches the interval end, later shifts cannot add
                        // anything.
                        if (intervalStart >= interval.IntervalEnd)
                            break;
                    }

                    // Whatever remains after the last shift ends falls outside the schedule.
                    if (intervalStart < interval.IntervalEnd)
                    {
                        // Add the last part of the interval, because the current shits are not affected.
                        ProductionDataInterval remainderInterval = new ProductionDataInterval();
                        remainderInterval.ProducingUnit = interval.ProducingUnit;
                        remainderInterval.IntervalStart = intervalStart;
                        remainderInterval.IntervalEnd = interval.IntervalEnd;
                        outsideShiftIntervals.Add(remainderInterval);
                    }
                }
                else
                {
                    outsideShiftIntervals.Add(interval);
                }
            }

            // Parts of the interval that fall inside a shift are evaluated together; the gaps
            // before, between and after shifts are evaluated separately below.
            RSOEEDataItem inShiftOEE = RSOEEDataItem.GetRSOEEDataItem(inShiftIntervals, false);

            // Calculate the total amount of units that are produced within the production schedule.
            double ProducedWithinOrderOnScheduleAmount = 0;
            // Only units counted against a calculated work time are summed here.
            foreach (CalculatedWorkTime workTime in inShiftOEE.CalculatedWorkTimes)
            {
                ProducedWithinOrderOnScheduleAmount += workTime.ProducedUnits_Total_data;
            }

            RSOEEDataItem outsideShiftOEE = RSOEEDataItem.GetRSOEEDataItem(outsideShiftIntervals, false);

            // Build the result object.
            dynamic ResultData = new ExpandoObject();
            // Total units produced within shifts minus those counted in work times gives the units
            // made in a shift but outside any recorded work time.
            ResultData.ProducedWithoutWorktime = inShiftOEE.ProducedUnits_Total_data - ProducedWithinOrderOnScheduleAmount;
            ResultData.ProducedOutsideSchedule = outsideShiftOEE.ProducedUnits_Total_data;
            return ResultData;
        }
    }
}
