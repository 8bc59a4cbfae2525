/*
 * Works out energy, CO2 emission and cost per article for every producing unit in parallel, and
 * supplies helpers that build, slice and resample Deedle time series. CalculateArticleData starts
 * one task per unit. Each task turns the unit's kWh log into a sorted series and cuts that series,
 * plus the shared co2efactorsSerie and priceSerie for the unit's energy type, to every OEE
 * interval that has work time. It splits each interval's totals evenly over the interval's work
 * times and stores both the per-interval rows and a per-article sum back on the unit. The method
 * returns only after all tasks have finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ALNEVIO.RSProduction.Framework.Collections;
using Deedle;
using ALNEVIO.RSProduction.Data;
using DataRepositoryShared;
namespace ALNEVIO.RSProduction.Data.Client.Model
{
    public partial class PowerCalculator : IPowerCalculator
    {
        /// <summary>
        /// Fills ArticleIntervals and ArticleData on every entry of producingUnitPowerSourceData.
        /// The two date parameters are not read; intervals come from each unit's OEEIntervals.
        /// </summary>
        private void CalculateArticleData(DateTime selectedStartDate, DateTime selectedEndDate)
        {
            // One slot per unit; i advances once per loop pass, so every slot is filled before
            // WaitAll.
            var tasks = new Task[producingUnitPowerSourceData.Count];
            int i = 0;

            foreach (var producingUnitData in producingUnitPowerSourceData)
            {
                // The foreach variable is fresh for each iteration, so each lambda captures its
                // own unit. Tasks write only to their own unit, while the CO2 and price series are
                // read by all of them.
                tasks[i++] = Task.Run(() =>
                {
                    //Calculating article energy consumption is a little bit tricky. First calculate the total data and then divide by the number 
                    //of articles in each Producing Unit data log time interval.
                    var timeSerie = CreateTimeSerie(producingUnitData.KiloWattHourValues);

                    List<ArticleData> articleIntervalDataList = new List<ArticleData>();

                    foreach (var item in producingUnitData.OEEIntervals)
                    {
                        if (item.HasWorkTime)
                        {
                            double energy;
                            // Each work time in the interval gets an equal share of the totals;
                            // with 4 work times every share is 0.25.
                            var multiplier = 1.0 / item.WorkTimes.Count;
                            var interval = timeSerie.Between(item.IntervalStart, item.IntervalEnd);
                            var co2interval = co2efactorsSerie[producingUnitData.EnergyType].Between(item.IntervalStart, item.IntervalEnd);
                            var priceInterval = priceSerie[producingUnitData.EnergyType].Between(item.IntervalStart, item.IntervalEnd);

                            // With no sample inside the interval, the last value before the start
                            // is stretched over the interval length in minutes. For example, 2.0
                            // with a 90-second interval gives 2.0 * 90 / 60 = 3.0. If no sample
                            // lies before the start, the interval stays empty.
                            if (interval.IsEmpty && !timeSerie.Before(item.IntervalStart).IsEmpty)
                            {
                                //Take value before the start and use it!
                                var lastMinuteBefore = timeSerie.Before(item.IntervalStart).LastKey();
                                var fallbackKWh = timeSerie[lastMinuteBefore] * (item.IntervalEnd - item.IntervalStart).TotalSeconds / 60.0;
                                interval = new Series<DateTime, double>(new[] { new KeyValuePair<DateTime, double>(lastMinuteBefore, fallbackKWh) });

                                // The CO2 factor and price are also taken at lastMinuteBefore, unscaled,
                                // so their products with the energy series line up on one shared key.
                                var fallbackCO2eFactor = co2efactorsSerie[producingUnitData.EnergyType][lastMinuteBefore];
                                co2interval = new Series<DateTime, double>(new[] { new KeyValuePair<DateTime, double>(lastMinuteBefore, fallbackCO2eFactor) });

                                var fallbackPrice = priceSerie[producingUnitData.EnergyType][lastMinuteBefore];
                                priceInterval = new Series<DateTime, double>(new[] { new KeyValuePair<DateTime, double>(lastMinuteBefore, fallbackPrice) });

                            }

                            double wastekWh = 0;
                            double wasteCost = 0;
                            double wasteCo2 = 0;

                            // Series products align on timestamps, so only keys found in both
                            // series add to emission and cost. Example: interval kWh summing to
                            // 6.0 with two work times gives energy 3.0 per row.
                            energy = interval.Sum() * multiplier;
                            //Emission
                            var emission = (co2interval * interval).Sum() * multiplier;
                            //Cost
                            var cost = (priceInterval * interval).Sum() * multiplier;


                            // A non-null category marks the whole interval as waste, so its shares
                            // are copied into the waste fields; otherwise they stay 0.
                            if (item.Category != null)
                            {
                                //It is an unnecessary consumption
                                wastekWh = energy;
                                wasteCost = cost;
                                wasteCo2 = emission;
                            }

                            foreach (var workTime in item.WorkTimes)
                            {
                                // Article-usage entries carry the article directly; any other
                                // entity type reaches it through its order.
                                var article = workTime.EntityTypeID == DataRepositoryShared.RSEntityTypes.RSArticleUsage ? workTime.Article : workTime.Order.Article;

                                // Unit counts are taken for the whole interval and are not scaled
                                // by multiplier, unlike energy, cost and emission.
                                var oeeItem = RSOEEDataItem.GetRSOEEDataItem(producingUnitData.ProducingUnit, item.IntervalStart, item.IntervalEnd, false, false);
                                articleIntervalDataList.Add(new ArticleData
                                {
                                    ID = article.ID,
                                    Start = item.IntervalStart,
                                    End = item.IntervalEnd,
                                    ArticleName = article.Name,
                                    ArticleNumber = article.ArticleNumber,
                                    TotalkWh = energy,
                                    TotalCostkWh = cost,
                                    TotalEmissionkWh = emission,
                                    WasteTotalkWh = wastekWh,
                                    WasteTotalCostkWh = wasteCost,
                                    WasteTotalEmissionkWh = wasteCo2,
                                    Approved = oeeItem.ApprovedUnits_Total_data,
                                    Produced = oeeItem.ProducedUnits_Total_data,
                                    Scrapped = oeeItem.ScrappedUnits_Total_data,
                                    Reworked = oeeItem.ReworkedUnits_Total_data
                                });
                            }
                        }
                    }

                    // ArticleIntervals keeps one row per work time and interval; ArticleData folds
                    // them into one row per article ID.
                    producingUnitData.ArticleIntervals = articleIntervalDataList;
                    // Name and number come from the first row of each group, Start and End keep
                    // their defaults, and the result is sorted by total kWh, smallest first.
                    producingUnitData.ArticleData = articleIntervalDataList
                        .GroupBy(x => x.ID)
                        .Select(g => new ArticleData
                        {
                            ID = g.Key,
                            ArticleName = g.First().ArticleName,
                            ArticleNumber = g.First().ArticleNumber,
                            TotalkWh = g.Sum(x => x.TotalkWh),
                            TotalCostkWh = g.Sum(x => x.TotalCostkWh),
                            TotalEmissionkWh = g.Sum(x => x.TotalEmissionkWh),
                            WasteTotalkWh = g.Sum(x => x.WasteTotalkWh),
                            WasteTotalCostkWh = g.Sum(x => x.WasteTotalCostkWh),
                            WasteTotalEmissionkWh = g.Sum(x => x.WasteTotalEmissionkWh),
                            Approved = g.Sum(x => x.Approved),
                            Produced = g.Sum(x => x.Produced),
                            Scrapped = g.Sum(x => x.Scrapped),
                            Reworked = g.Sum(x => x.Reworked)
                        })
                        .OrderBy(x => x.TotalkWh)
                        .ToList();
                });
            }
            // Blocks the caller; an exception in any task surfaces here wrapped in an
            // AggregateException.
            Task.WaitAll(tasks);
        }

        /// <summary>
        /// Keeps the first value for duplicate timestamps, in input order, then sorts by time so
        /// that Before, Between and LastKey work on an ordered series. Empty input gives an empty
        /// series.
        /// </summary>
        private Series<DateTime, double> CreateTimeSerie(IEnumerable<DataLogValue> dataValues)
        {
            return dataValues
                .GroupBy(x => x.Time)
                .Select(x => x.First())
                .OrderBy(x => x.Time)
                .Select(x => KeyValue.Create(x.Time, x.Value)).ToSeries();
        }

        /// <summary>
        /// Produces a two-point zero log that spans exactly from startDate to endDate.
        /// </summary>
        static List<DataLogValue> CreateEmptyList(DateTime startDate, DateTime endDate)
        {
            List<DataLogValue> values = new List<DataLogValue>();
            values.Add(new DataLogValue(startDate, 0));
            values.Add(new DataLogValue(endDate, 0));

            return values;
        }

        /// <summary>
        /// Zero entries from startDate in steps of step, excluding endDate. Example: 00:00 to 00:30
        /// with 10 minutes gives 00:00, 00:10 and 00:20. If startDate is not before endDate, the
        /// list is empty.
        /// </summary>
        static List<DataLogValue> CreateEmptyList(DateTime startDate, DateTime endDate, TimeSpan step)
        {
            List<DataLogValue> values = new List<DataLogValue>();
            var currentTime = startDate;
            while (currentTime < endDate)
            {
                values.Add(new DataLogValue(currentTime, 0));
                currentTime += step;
            }
            return values;
        }

        private Series<DateTime, double> GetNearest(Series<DateTime, double> series, DateTime start, DateTime end)
        {
            // Widens the range outward to the nearest existing keys. Example: keys 10:00, 10:15
            // and 10:30 with start 10:05 and end 10:20 give 10:00 to 10:30. The series must have a
            // key at or before start and one at or after end.
            var firstKeyOfSample = series.ContainsKey(start) ? start : series.Before(start).LastKey();
            var lastKeyOfSample = series.ContainsKey(end) ? end : series.After(end).FirstKey();

            return series.Between(firstKeyOfSample, lastKeyOfSample);
        }

        private Series<DateTime, double> SumPerPeriod(Series<DateTime, double> series, TimeSpan period, Lookup lookup)
        {
            if (series == null)
                return null;

            // Forward resampling gathers the samples from each group key up to the next one. The
            // second lambda moves each result key to the end of its period, so a day's sum is
            // keyed at the next midnight.
            var datetimeGroups = GenerateTimeGroups(series.FirstKey(), series.LastKey(), period);
            return series.Resample(datetimeGroups, Direction.Forward, (date, chunk) =>
            {
                return chunk.Sum();
            },
             (key, chunk) =>
             {
                 return key.Add(period);
             });
        }

        private Series<DateTime, double> ResampleToTimePeriod(Series<DateTime, double> series, TimeSpan period, Lookup lookup)
        {
            //We need a sample series that ha every minutes in order to sum up the values to specific time periods (let's say days).
            Dictionary<DateTime, double> interpolatedSeries = new Dictionary<DateTime, double>();
            var count = series.KeyCount;
            // Builds a step series at one-minute resolution. Each value is repeated from its own
            // key until just before the next key, and the last sample adds nothing. Example:
            // 10:00=5 and 10:03=7 give 10:00, 10:01 and 10:02, all 5. Fewer than two keys give an
            // empty series.
            for (int i = 0; i < count - 1; i++)
            {
                var currentTime = series.Keys.ElementAt(i);
                var nextTime = series.Keys.ElementAt(i + 1);
                var value = series.Values.ElementAt(i);
                while (currentTime < nextTime)
                {
                    interpolatedSeries.Add(currentTime, value);
                    currentTime = currentTime.AddMinutes(1);
                }
            }
            return new Series<DateTime, double>(interpolatedSeries);

        }
        /// <summary>
        /// Picks the value with the smallest absolute tick distance to date; on a tie the earliest
        /// in sequence order wins. values is enumerated twice, and an empty sequence makes Min
        /// throw InvalidOperationException.
        /// </summary>
        private DataLogValue GetNearest(DateTime date, IEnumerable<DataLogValue> values)
        {
            //Time diff between the nearest time stamp.
            var nearestDiff = values.Select(x => Math.Abs((date - x.Time).Ticks)).Min();
            return values.Where(x => Math.Abs((date - x.Time).Ticks) == nearestDiff).FirstOrDefault();
        }
    }
}
