/*
 * Builds energy, power, cost and CO2e series and totals from grouped power readings, then
 * attributes energy, cost and CO2e to stop intervals. CalculateAndPrepareEnergyData works in two
 * modes. With isProducingUnit true it adds one row per group to data.ProducingUnitData and sorts
 * the rows. With false it attaches each group as a power source to its matching row, folds the
 * group into that row, records it in producingUnitPowerSourceData and fills the overall totals in
 * data. CalculateStopData reads producingUnitPowerSourceData, so the power-source pass must run
 * before it.
 */
using Deedle;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Framework.Collections;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ALNEVIO.RSProduction.Framework.Infrastructure;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
	public partial class PowerCalculator : IPowerCalculator
	{
		/// <summary>
		/// Each group is summed into one kWh series and one watt series. Cost and CO2e come from
		/// multiplying kWh by the forward-filled price and factor series for the group's energy
		/// type, taken from its first element. The per-group results are then accumulated into
		/// running totals.
		/// </summary>
		private void CalculateAndPrepareEnergyData(DateTime start, DateTime end, TimeSpan period, IEnumerable<IGrouping<Guid, ProducingUnitPowerData>> producingUnits, bool isProducingUnit)
		{
			var totalCO2e = 0D;
			var totalCost = 0D;
			var totalkWh = 0D;
			var totalWattHourThreshold = 0D;
			var totalWattThreshold = 0D;

			Series<DateTime, double> totalWattHourValues = null;

			Series<DateTime, double> totalWattValues = null;

			foreach (var producingUnitData in producingUnits)
			{
				var kiloWattHourValuesList = new List<Series<DateTime, double>>();
				var wattValuesList = new List<Series<DateTime, double>>();
				// The series built from CreateEmptyList over start, end and period is the first
				// column, so the frame's row keys cover that grid even when no reading falls on
				// it; FillMissing then turns those gaps into 0.
				kiloWattHourValuesList.Add(CreateTimeSerie(CreateEmptyList(start, end, period)));
				wattValuesList.Add(CreateTimeSerie(CreateEmptyList(start, end, period)));
				var kiloWattHourThreshold = 0D;
				var wattThreshold = 0D;

				foreach (var producingUnitValues in producingUnitData)
				{
					if (producingUnitValues.KiloWattHourValues.Count > 0)
					{
						kiloWattHourValuesList.Add(CreateTimeSerie(producingUnitValues.KiloWattHourValues));
						// A threshold only counts for readings that actually contributed values,
						// so an empty kWh list adds neither data nor threshold.
						kiloWattHourThreshold += producingUnitValues.WattHourThreshold;
					}

					if (producingUnitValues.WattValues.Count > 0)
					{
						wattValuesList.Add(CreateTimeSerie(producingUnitValues.WattValues));
						wattThreshold += producingUnitValues.WattThreshold;
					}
				}

				//Fill out missing data with 0.0
				var kiloWattFrame = Frame.FromColumns(kiloWattHourValuesList).FillMissing(0D);
				var wattFrame = Frame.FromColumns(wattValuesList).FillMissing(0D);
				//Sum all columns to one prognosis serie
				var kiloWattHourValues = SumColumns(kiloWattFrame);
				var wattValues = SumColumns(wattFrame);

				var costFrame = Frame.CreateEmpty<DateTime, int>();
				Series<DateTime, double> cost = new Series<DateTime, double>(new DateTime[] { }, new double[] { });
				var co2eFrame = Frame.CreateEmpty<DateTime, int>();
				Series<DateTime, double> co2e = new Series<DateTime, double>(new DateTime[] { }, new double[] { });	

				try
				{
					//Calculate total price for energy type
					costFrame = Frame.FromColumns(new[] { kiloWattHourValues, priceSerie[producingUnitData.First().EnergyType].FillMissing(Direction.Forward) }).FillMissing(0D);
					cost = costFrame.GetColumn<double>(0) * costFrame.GetColumn<double>(1);
				}
				catch (Exception ex)
				{
					log.UnhandledException(ex, "CalculateAndPrepareEnergyData");
				}

				try
				{
					//Calculate total CO2e for energy type
					co2eFrame = Frame.FromColumns(new[] { kiloWattHourValues, co2efactorsSerie[producingUnitData.First().EnergyType].FillMissing(Direction.Forward) }).FillMissing(0D);
					co2e = co2eFrame.GetColumn<double>(0) * co2eFrame.GetColumn<double>(1);
				}
				catch (Exception ex)
				{
					log.UnhandledException(ex, "CalculateAndPrepareEnergyData");
				}
				

				// Only values at or before RSDateTime.Now count for LastWatt, so future points are
				// ignored.
				var producingUnitPowerData = new ProducingUnitPowerData
				{
					ProducingUnit = producingUnitData.First().ProducingUnit,
					KiloWattHourValuesPerHour = ConvertToDataLogList(SumPerPeriod(kiloWattHourValues, TimeSpan.FromHours(1), Lookup.Exact)),
					WattHourThreshold = kiloWattHourThreshold, WattThreshold = wattThreshold,
					MaxWatt = Math.Round(wattValues.Max(), 2),
					LastWatt = Math.Round(wattValues.Where(x => x.Key <= RSDateTime.Now).SortByKey().LastValue(), 2)
				};

				// In the power-source pass the values are merged into the existing unit row found
				// by ProducingUnit. The code reads that row's members directly, so the
				// producing-unit rows must already be in place.
				if (!isProducingUnit)
				{

					producingUnitPowerData.KiloWattHourValues = ConvertToDataLogList(kiloWattHourValues);
					producingUnitPowerData.WattValues = ConvertToDataLogList(wattValues);
					producingUnitPowerData.TotalkWh = Math.Round(kiloWattHourValues.Sum(), 2);
					producingUnitPowerData.TotalCost = Math.Round(cost.Sum(), 2);
					producingUnitPowerData.TotalCO2e = Math.Round(co2e.Sum(), 2);
					producingUnitPowerData.PowerSource = producingUnitData.Key;
					producingUnitPowerData.Name = environment.Model.GetItem(producingUnitData.Key).Caption;
					producingUnitPowerData.EnergyType = producingUnitData.First().EnergyType;

					var unitRow = data.ProducingUnitData.Where(x => x.ProducingUnit == producingUnitData.First().ProducingUnit).FirstOrDefault();

					unitRow?.PowerSources.Add(producingUnitPowerData);

					producingUnitPowerData.Parent = unitRow;

					unitRow.TotalCost += producingUnitPowerData.TotalCost;
					unitRow.TotalCO2e += producingUnitPowerData.TotalCO2e;
					unitRow.TotalkWh += producingUnitPowerData.TotalkWh;

					// The merge runs over the row's existing timestamps. For example, the row has
					// 10:00=5 and this source has 10:00=3, giving 8. Timestamps found only in this
					// source are not added. MaxWatt and LastWatt are recomputed from the merged
					// list.
					if (unitRow.WattValues.Count() > 0)
					{

						var wattlist = new List<DataLogValue>();

						foreach (var item in unitRow.WattValues)
						{
							if (wattValues.ContainsKey(item.Time))
								wattlist.Add(new DataLogValue(item.Time, item.Value + wattValues[item.Time]));
							else
								wattlist.Add(new DataLogValue(item.Time, item.Value));
						}

						unitRow.WattValues = wattlist;
						unitRow.MaxWatt = Math.Round(unitRow.WattValues.Max(x => x.Value), 2);
						unitRow.LastWatt = Math.Round(unitRow.WattValues.Where(x => x.Time <= RSDateTime.Now).OrderBy(x => x.Time).Last()?.Value ?? 0D, 2);
					}
					else
						unitRow.WattValues.AddRange(producingUnitPowerData.WattValues);

					if (unitRow.KiloWattHourValues.Count() > 0)
					{
						var kwhlist = new List<DataLogValue>();

						foreach (var item in unitRow.KiloWattHourValues)
						{

							if (kiloWattHourValues.ContainsKey(item.Time))
								kwhlist.Add(new DataLogValue(item.Time, item.Value + kiloWattHourValues[item.Time]));
							else
								kwhlist.Add(new DataLogValue(item.Time, item.Value));
						}

						unitRow.KiloWattHourValues = kwhlist;
					}
					else
						unitRow.KiloWattHourValues.AddRange(producingUnitPowerData.KiloWattHourValues);

					// Power sources collected here are the input that CalculateStopData iterates
					// over later.
					producingUnitPowerSourceData.Add(producingUnitPowerData);
				}
				else
				{
					producingUnitPowerData.Name = producingUnitPowerData.ProducingUnit.Caption;
					data.ProducingUnitData.Add(producingUnitPowerData);
				}

				// Totals accumulate in both modes, but data only receives them in the power-source
				// pass below.
				totalCO2e = totalCO2e + producingUnitPowerData.TotalCO2e;
				totalCost = totalCost + producingUnitPowerData.TotalCost;
				totalkWh = totalkWh + producingUnitPowerData.TotalkWh;
				totalWattHourThreshold += producingUnitPowerData.WattHourThreshold;
				totalWattThreshold += producingUnitPowerData.WattThreshold;

				// The first group's series seeds the running total, and later groups are added to
				// it key by key.
				if (totalWattHourValues == null)
					totalWattHourValues = kiloWattHourValues;
				else
					totalWattHourValues = totalWattHourValues + kiloWattHourValues;

				if (totalWattValues == null)
					totalWattValues = wattValues;
				else
					totalWattValues = totalWattValues + wattValues;
			}

			if (isProducingUnit)
			{
				// Sorting by caption gives the producing-unit rows a stable display order.
				data.ProducingUnitData = data.ProducingUnitData.OrderBy(x => x.ProducingUnit.Caption).ToList();
			}
			else
			{
				data.TotalWattHourValues = ConvertToDataLogList(totalWattHourValues);
				data.TotalWattHourValuesPerHour = ConvertToDataLogList(SumPerPeriod(totalWattHourValues, TimeSpan.FromHours(1), Lookup.Exact));
				data.TotalWattValues = ConvertToDataLogList(totalWattValues);
				data.TotalCO2e = totalCO2e;
				data.TotalCost = totalCost;
				data.WattHourThreshold = totalWattHourThreshold;
				data.WattThreshold = totalWattThreshold;
				data.TotalkWh = totalkWh;
				// totalWattValues stays null when there were no groups, and the totals then fall
				// back to 0.
				data.TotalMaxWatt = (totalWattValues == null) ? 0D : Math.Round(totalWattValues.Max(), 2);
				data.LastWatt = (totalWattValues == null) ? 0D : Math.Round(totalWattValues.Where(x => x.Key <= RSDateTime.Now).SortByKey().LastValue(), 2);
			}
		}

		/// <summary>
		/// For each power source, this sums kWh, CO2e and cost over every stop interval of its
		/// producing unit. It stores the per-source waste totals and stop lists grouped by reason,
		/// then combines the stop lists of the producing-unit rows into data.TotalStopData.
		/// </summary>
		private void CalculateStopData(DateTime startDate, DateTime endDate)
		{
			foreach (var sourceData in producingUnitPowerSourceData)
			{
				var totalPowerSourceCost = 0D;
				var totalPowerSourceCO2e = 0D;
				var totalPowerSourceKWh = 0D;

				IEnumerable<RSStopItem> stopItems = RSStopItem.GetRSStopItemsInIntervalList(sourceData.ProducingUnit, startDate, endDate, 0, false, true, false, false, false);

				var powerSourceStopDataList = new List<StopDataItem>();

				// The kWh data is rebuilt as a time series so each stop interval can be sliced by
				// key with Between.
				var powerSourceDataSerie = CreateTimeSerie(sourceData.KiloWattHourValues);

				foreach (RSStopItem stopItem in stopItems)
				{
					var stopData = new StopDataItem {Start = stopItem.IntervalStart, End = stopItem.IntervalEnd, Duration = stopItem.Duration, StopCodeColor = stopItem.StopReasonColor, StopCodeName = stopItem.StopReasonCaption};
					var series = powerSourceDataSerie.Between(stopItem.IntervalStart, stopItem.IntervalEnd);

					var sum = series.Sum();
					// The factor and price series are not forward-filled here, so a product exists
					// only where both series have a key. Any NaN sum is treated as 0 below.
					var totalCo2e = (co2efactorsSerie[sourceData.EnergyType] * series).Sum();
					var totalCost = (priceSerie[sourceData.EnergyType] * series).Sum();

					stopData.kWh = double.IsNaN(sum) ? 0D : sum;
					stopData.Emisson = double.IsNaN(totalCo2e) ? 0D : totalCo2e;
					stopData.Cost = double.IsNaN(totalCost) ? 0D : totalCost;

					totalPowerSourceKWh += stopData.kWh;
					totalPowerSourceCO2e += stopData.Emisson;
					totalPowerSourceCost += stopData.Cost;
					powerSourceStopDataList.Add(stopData);
				}

				sourceData.WasteTotalkWh = totalPowerSourceKWh;
				sourceData.WasteTotalCost = totalPowerSourceCost;
				sourceData.WasteTotalCO2e = totalPowerSourceCO2e;
				// Stops are grouped by reason name. kWh, cost, emission and duration are summed,
				// the first stop's color is kept, and the groups are ordered with the largest kWh
				// first.
				sourceData.StopData = powerSourceStopDataList.GroupBy(x => x.StopCodeName).Select(x => new StopDataItem() { StopCodeName = x.Key, StopCodeColor = x.First().StopCodeColor, kWh = x.Sum(y => y.kWh), Cost = x.Sum(y => y.Cost), Emisson = x.Sum(y => y.Emisson), Duration = x.Sum(y => y.Duration) }).OrderByDescending(x => x.kWh).ToList();
			}

			// The same grouping is applied across the StopData of all producing-unit rows to give
			// one combined list per reason.
			data.TotalStopData = data.ProducingUnitData.SelectMany(g => g.StopData).GroupBy(x => x.StopCodeName).Select(x => new StopDataItem() { StopCodeName = x.Key, StopCodeColor = x.First().StopCodeColor, kWh = x.Sum(y => y.kWh), Cost = x.Sum(y => y.Cost), Emisson = x.Sum(y => y.Emisson), Duration = x.Sum(y => y.Duration) }).OrderByDescending(x => x.kWh).ToList();
		}
	}
}
