/*
 * Scores the data quality of recent production records: DataHealth walks every item returned for
 * RSEntityTypes.RSProducingUnit and, for each of the last seven full days, builds a data-health
 * item from that day's intervals and OEE data. CalculateRedCell checks four ratios and marks each
 * unit-day as red or not. DataHealth then reduces each measure's flags to one value per key.
 * GetOEE wraps a single interval for RSOEEDataItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALNEVIO.RSProduction.Data.Client.Model;
using DataRepositoryShared;
using ALNEVIO.RSProduction.Data.Client;
using System.Collections.Concurrent;
using ALNEVIO.RSProduction.Framework.UI.Model;

namespace ALNEVIO.RSProduction.Framework
{
    public partial class UserIndex
    {
        /// <summary>
        /// Any exception, including one from a single unit or day, discards every flag gathered so
        /// far and returns 0.0 for all four keys.
        /// </summary>
        public Dictionary<string, double> DataHealth()
        {
            List<bool> ProducedWithoutWorkTimeList;
            List<bool> NoWorkTimeStopDurationList;
            List<bool> ProducedOutsideScheduleList;
            List<bool> UncategorizedStopTimeList;
            try
            {
                ProducedWithoutWorkTimeList = new List<bool>();
                NoWorkTimeStopDurationList = new List<bool>();
                ProducedOutsideScheduleList = new List<bool>();
                UncategorizedStopTimeList = new List<bool>();

                foreach (var item in environment.Model.GetItems(RSEntityTypes.RSProducingUnit, true).Cast<dynamic>())
                {
                    // i = 0 covers yesterday midnight to today midnight, and i = 6 covers seven
                    // days ago to six days ago, so today's partial day is never scored.
                    for (int i = 0; i < 7; i++)
                    {
                        var prodDayStart = DateTime.Today.AddDays(-(i + 1));
                        var prodDayEnd = DateTime.Today.AddDays(-(i));

                        dynamic productionDayIntervals = GetProductionDayIntervals(prodDayStart, prodDayEnd, item);
                        dynamic dataHealthItem = CalculateDataHealthItem(GetOEEForDataHealth(prodDayStart, prodDayEnd, item), productionDayIntervals);

                        // Each pass adds one flag to each of the four lists, so every list ends
                        // with units × 7 entries in the same order.
                        ProducedWithoutWorkTimeList.Add(CalculateRedCell(dataHealthItem.ProducedWithoutWorktime, dataHealthItem.ProducedTotal));
                        NoWorkTimeStopDurationList.Add(CalculateRedCell(dataHealthItem.NoWorkTimeStopDuration, dataHealthItem.TotalScheduledTime));
                        ProducedOutsideScheduleList.Add(CalculateRedCell(dataHealthItem.ProducedOutsideSchedule, dataHealthItem.ProducedTotal));
                        UncategorizedStopTimeList.Add(CalculateRedCell(dataHealthItem.UncategorizedStopTime, dataHealthItem.TotalStopTime));   
                    }
                }
                // Each key passes the number of non-red flags and the total number of flags to
                // DivisionToPercent; for example, 3 units give 21 flags, and with 3 red the call
                // gets 18 and 21.
                return new Dictionary<string, double>()
                {
                    { "ProducedWithoutWorktime", DivisionToPercent( ProducedWithoutWorkTimeList.Count(x => !x), ProducedWithoutWorkTimeList.Count)},
                    { "NoWorktimeStopDuration", DivisionToPercent(NoWorkTimeStopDurationList.Count(x => !x), NoWorkTimeStopDurationList.Count) },
                    { "ProducedOutsideSchedule", DivisionToPercent(ProducedOutsideScheduleList.Count(x => !x), ProducedOutsideScheduleList.Count) },
                    { "UncategorizedStopTime", DivisionToPercent(UncategorizedStopTimeList.Count(x => !x), UncategorizedStopTimeList.Count) }
                };
            }
            catch(Exception)
            {
                return new Dictionary<string, double>()
                {
                    { "ProducedWithoutWorktime", 0.0 },
                    { "NoWorktimeStopDuration", 0.0 },
                    { "ProducedOutsideSchedule", 0.0 },
                    { "UncategorizedStopTime", 0.0 }
                };
            }
        }      

       /// <summary>
       /// A zero denominator is never red. Otherwise the ratio is taken as a percentage rounded to
       /// one decimal and is red only above 10 and up to 1000: 5 of 40 gives 12.5 (red), 4 of 40
       /// gives 10.0 (not red), 11 of 1 gives 1100 (not red), and negative ratios are not red.
       /// </summary>
       public bool CalculateRedCell(double calculatedItem, double denominator)
        {

            if (denominator == 0)
                return false;
            else if ((Math.Round(100 * (calculatedItem / denominator),1)) > 10 && Math.Round(100 * (calculatedItem / denominator),1) <= 1000) 
                return true;
            else
                return false;

        }

        /// <summary>
        /// DataHealth in this file calls GetOEEForDataHealth, not this method.
        /// </summary>
        public dynamic GetOEE(DateTime from, DateTime to, dynamic producingUnit)
        {
            List<ProductionDataInterval> ProductionDataIntervals = new List<ProductionDataInterval>();
            ProductionDataInterval newProductionDataInterval = new ProductionDataInterval();
            newProductionDataInterval.IntervalStart = from;
            newProductionDataInterval.IntervalEnd = to;
            newProductionDataInterval.ProducingUnit = producingUnit;
            ProductionDataIntervals.Add(newProductionDataInterval);

            // The interval list always holds exactly one interval, from `from` to `to`, for this
            // unit.
            return RSOEEDataItem.GetRSOEEDataItem(ProductionDataIntervals, false);
        }      
    }
}
