using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using Deedle;
using ALNEVIO.RSProduction.Framework.UI.Model;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    public partial class PowerCalculator : IPowerCalculator
    {
        #region Private methods

        private void LoadProductionIntervals(DateTime startDate, DateTime endDate)
        {
            // One task runs per producing unit. Each task writes only to its own unit's data, so
            // the tasks share no output.
            var tasks = new Task[this.producingUnitPowerSourceData.Count];
            var tasksArrayIndex = 0;
            foreach (var producingUnitData in producingUnitPowerSourceData)
            {
                tasks[tasksArrayIndex++] = Task.Run(() =>
                {
                    // Get time serie...
                    var timeSerie = CreateTimeSerie(producingUnitData.KiloWattHourValues);

                    // Create a stop data list...
                    var stopDataItems = new List<StopDataItem>();

                    // create a data interval...
                    var unitInterval = new ProductionDataInterval
                    {
                        ProducingUnit = producingUnitData.ProducingUnit,
                        IntervalStart = startDate,
                        IntervalEnd = endDate
                    };

                    // And generate Prepared Production Data Items, these are corrected with stop scheduling etc.
                    var preparedData = PreparedProductionDataItem.PrepareDataUsingReportModel(producingUnitData.ProducingUnit, new List<ProductionDataInterval> { unitInterval }, this.environment.Model, this.environment.Model.ReportModel, true, false);

                    // Convert prepared production data to OEE Intervalls / PreparedIntervalDataItem 
                    var preparedIntervals = RSOEEIntervalGenerator.GenerateOEEIntervals(preparedData, startDate, endDate);

                    // Apply interval data...
                    producingUnitData.OEEIntervals = preparedIntervals;

                    // Prepare status intervals for this producing unit...
                    var statusIntervals = new List<ProductionStatusInterval>();

                    // The brush is not reset for each interval. An interval that has no category,
                    // work time or schedule takes the colour of the previous interval, and it
                    // starts as idle.
                    var statusBrush = this.idleStatusBrush;
                    // Go through the intervals...
                    foreach (var item in preparedIntervals)
                    {
                        DateTime lastIntervalDateTime;
                        // An interval ending exactly at midnight keeps its end. Any other end is
                        // moved back 1 ms so that the inclusive Between does not pick up the
                        // sample that opens the next interval.
                        if (item.IntervalEnd.Hour == 0 && item.IntervalEnd.Minute == 0 && item.IntervalEnd.Second == 0)
                            lastIntervalDateTime = item.IntervalEnd;
                        else
                            lastIntervalDateTime = item.IntervalEnd.AddMilliseconds(-1);
                        // Get the range of kwH values for this interval...
                        var intervalTimeSerie = timeSerie.Between(item.IntervalStart, lastIntervalDateTime);

                        // Get a value range for the co2e factor in the interval range...
                        var intervalCO2TimeSerie = co2efactorsSerie[producingUnitData.EnergyType].Between(item.IntervalStart, item.IntervalEnd);

                        // Get a value range for the price in the interva range...
                        var intervalPriceTimeSerie = priceSerie[producingUnitData.EnergyType].Between(item.IntervalStart, item.IntervalEnd);
                        // If there is no kw/h values inside this interval, then we must fetch the last previous kw\h numbers, so we can caluclate costs...
                        if (intervalTimeSerie.IsEmpty && !timeSerie.Before(item.IntervalStart).IsEmpty)
                        {
                            // get last previous key..
                            var lastValueBeforeIntervalStart = timeSerie.Before(item.IntervalStart).LastKey();
                            // When no kWh sample falls inside the interval, the last earlier
                            // sample is scaled by the interval length in minutes. For example, a
                            // 15-minute interval is 900 s, and a sample of 2 gives 2 * 900 / 60 =
                            // 30. With no key before IntervalStart the interval stays empty.
                            var value = (timeSerie[lastValueBeforeIntervalStart] * (item.IntervalEnd - item.IntervalStart).TotalSeconds) / 60;
                            intervalTimeSerie = new Series<DateTime, double>(new[] { new KeyValuePair<DateTime, double>(lastValueBeforeIntervalStart, value) });
                            // The CO2e factor and the price are taken unscaled. They are all keyed
                            // on the same earlier timestamp, so the multiplications below still
                            // line up.
                            intervalCO2TimeSerie = new Series<DateTime, double>(new[] { new KeyValuePair<DateTime, double>(lastValueBeforeIntervalStart, co2efactorsSerie[producingUnitData.EnergyType][lastValueBeforeIntervalStart]) });
                            intervalPriceTimeSerie = new Series<DateTime, double>(new[] { new KeyValuePair<DateTime, double>(lastValueBeforeIntervalStart, priceSerie[producingUnitData.EnergyType][lastValueBeforeIntervalStart]) });
                        }


                        // Prepare summed kwH, Cost and Co2e emissons
                        var kWh = intervalTimeSerie.Sum();
                        // Deedle multiplies series by pairing values with the same key. Only
                        // timestamps present in both series contribute, and Sum skips the missing
                        // values.
                        var emission = (intervalCO2TimeSerie * intervalTimeSerie).Sum();
                        var cost = (intervalPriceTimeSerie * intervalTimeSerie).Sum();

                        // A stop category takes priority over work time, and work time takes
                        // priority over schedule.
                        if (item.Category != null)
                            statusBrush = this.stopStatusBrush;
                        else if (item.HasWorkTime)
                            statusBrush = this.productionStatusBrush;
                        else if (item.HasSchedule)
                            statusBrush = this.scheduleStatusBrush;

                        // End is moved back 1 ms so that adjacent status intervals never share an
                        // instant. A NaN sum, for example from an empty series, is stored as 0
                        // here and in the stop item below.
                        var newProductionStatusInterval = new ProductionStatusInterval
                        {
                            StatusColor = statusBrush,
                            Start = item.IntervalStart,
                            End = item.IntervalEnd.AddMilliseconds(-1),
                            kWh = double.IsNaN(kWh) ? 0 : kWh,
                            Emisson = double.IsNaN(emission) ? 0 : emission,
                            Cost = double.IsNaN(cost) ? 0 : cost
                        };

                        // Stop intervals are added to the status list as well, so the status list
                        // covers every interval and the stop list covers only the stops.
                        if (item.Category != null)
                        {
                            // Handle stop code...
                            var stopCode = item.Category.StopReason;
                            // A stop without a reason is shown in red under the localized
                            // uncategorized caption.
                            statusIntervals.Add(newProductionStatusInterval);
                            stopDataItems.Add(new StopDataItem
                            {
                                Start = item.IntervalStart,
                                End = item.IntervalEnd,
                                Duration = (item.IntervalEnd - item.IntervalStart).TotalSeconds,
                                StopCodeColor = stopCode != null ? stopCode.Color : Colors.Red,
                                StopCodeName = stopCode != null ? stopCode.Caption : environment.GetLanguageString("GENERAL_UNCATEGORIZED", true),
                                kWh = double.IsNaN(kWh) ? 0 : kWh,
                                Cost = double.IsNaN(cost) ? 0 : cost,
                                Emisson = double.IsNaN(emission) ? 0 : emission
                            });
                        }
                        else
                        {
                            // Production, schedule and idle intervals only contribute to the
                            // status timeline.
                            statusIntervals.Add(newProductionStatusInterval);
                        }
                    }

                    // Stops are grouped by caption, so different stop codes with the same caption
                    // are merged. The colour is taken from the first item in each group, and Count
                    // is the number of intervals.
                    producingUnitData.StopData = stopDataItems
                        .GroupBy(x => x.StopCodeName)
                        .Select((g) => new StopDataItem
                        {
                            StopCodeName = g.Key,
                            StopCodeColor = g.First().StopCodeColor,
                            kWh = g.Sum(y => y.kWh),
                            Cost = g.Sum(y => y.Cost),
                            Emisson = g.Sum(y => y.Emisson),
                            Duration = g.Sum(y => y.Duration),
                            Count = g.Count()
                        })
                        .OrderByDescending(x => x.kWh)
                        .ToList();

                    // Remap production intervals....
                    producingUnitData.ProductionStatusIntervals = statusIntervals
                        .OrderBy(x => x.Start)
                        .ToList();

                    // The unit's waste is the sum over its stops.
                    producingUnitData.WasteTotalkWh = producingUnitData.StopData.Sum(x => x.kWh);
                    producingUnitData.WasteTotalCost = producingUnitData.StopData.Sum(x => x.Cost);
                    producingUnitData.WasteTotalCO2e = producingUnitData.StopData.Sum(x => x.Emisson);
                });
            }

            // The overall totals below read every unit's StopData, so all tasks must finish first.
            // If any task fails, WaitAll throws an AggregateException.
            Task.WaitAll(tasks);

            // Create stop sum....
            data.TotalStopData = data.ProducingUnitData
                       .SelectMany(x => x.StopData).GroupBy(y => y.StopCodeName)
            .Select((g) => new StopDataItem
            {
                StopCodeName = g.Key,
                StopCodeColor = g.First().StopCodeColor,
                kWh = g.Sum(y => y.kWh),
                Cost = g.Sum(y => y.Cost),
                Emisson = g.Sum(y => y.Emisson),
                Duration = g.Sum(y => y.Duration),
                Count = g.Sum(y => y.Count)
            })
            .OrderByDescending(x => x.kWh)
            .ToList();

            data.WasteTotalkWh = data.TotalStopData.Sum(x => x.kWh);
            data.WasteTotalCost = data.TotalStopData.Sum(x => x.Cost);
            data.WasteTotalCO2e = data.TotalStopData.Sum(x => x.Emisson);

            // Productive totals are the overall totals already held in data minus the waste. For
            // example, 1000 kWh total with 250 kWh waste gives 750 kWh productive.
            data.ProductionTotalkWh = data.TotalkWh - data.WasteTotalkWh;
            data.ProductionTotalCost = data.TotalCost - data.WasteTotalCost;
            data.ProductionTotalCO2e = data.TotalCO2e - data.WasteTotalCO2e;
        }
        #endregion
    }
}
