/*
 * Builds a data-health summary for one OEE item, combining stop figures from its own production
 * intervals with out-of-schedule production figures computed over either caller-supplied schedule
 * intervals or those same intervals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;
using ALNEVIO.RSProduction.Data.Client.Model;

namespace ALNEVIO.RSProduction.Framework
{
    public partial class UserIndex
    {
        public dynamic CalculateDataHealthItem(dynamic oeeItem, List<ProductionDataInterval> scheduleCalculationIntervals = null)
        {
            // initialize the dynamic object
            dynamic dataHealth = new ExpandoObject();

            // if no schedule intervals are passed, use the production intervals of the item
            var intervals = scheduleCalculationIntervals ?? oeeItem.ProductionIntervals;
            // Only the out-of-schedule and no-worktime production counts use the substituted
            // intervals.
            var scheduleProduction = CalculateProductionOutsideOrderOnSchedule(intervals);

            // calculate various data health parameters
            double uncategorizedStopTime = 0;
            double microStopTime = 0;
            // Stops always come from the item's own intervals, even when schedule intervals are
            // passed in.
            List<RSStopItem> relevantStops = RSStopItem.GetRSStopItemsInProductionIntervals(oeeItem.ProductionIntervals);

            // Uncategorized stops are split, so micro stops never count toward the uncategorized
            // time.
            foreach (dynamic item in relevantStops.Where(x => x.Category == null).ToList())
            {
                if (item.IsMicroStop)
                {
                    microStopTime += item.Duration;
                }
                else
                {
                    uncategorizedStopTime += item.Duration;
                }
            }
            
            // Grouping by category makes the reason count the number of distinct categories, not
            // the number of stops.
            List<IGrouping<dynamic, RSStopItem>> reasonCategories = relevantStops
                .Where(x => x.Category != null)
                .GroupBy(x => x.Category)
                .ToList();
        
            dataHealth.NumberOfReasonsTotal = reasonCategories.Count;
            dataHealth.UncategorizedStopTime = Math.Round(uncategorizedStopTime, 1);
            // Only uncategorized micro stops are subtracted, e.g. 120 minus 5.04 gives 115.0.
            dataHealth.TotalStopTime = Math.Round(oeeItem.TotalStopTimeDuration_data - microStopTime, 1);
            dataHealth.ProducedOutsideSchedule = Math.Round(scheduleProduction.ProducedOutsideSchedule, 0);
            dataHealth.ProducedTotal = Math.Round(oeeItem.ProducedUnits_Total_data, 0);
            dataHealth.ProducedWithoutWorktime = Math.Round(scheduleProduction.ProducedWithoutWorktime, 0);
            dataHealth.NoWorkTimeStopDuration = Math.Round(oeeItem.NoWorkTimeStopDuration_data, 1);
            // This value is passed through unrounded, unlike the other figures.
            dataHealth.TotalScheduledTime = oeeItem.ScheduledDuration_data;
            
            return dataHealth;       
        }
    }
}
