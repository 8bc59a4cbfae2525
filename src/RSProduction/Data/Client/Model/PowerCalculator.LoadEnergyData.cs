/*
 * Builds the energy results for a date range: it resets the shared result fields, picks and
 * filters the power sources, then loads their power, emission and price data in parallel tasks.
 * When all tasks are done it aggregates the collected data twice, once per producing unit and once
 * per power source. In detail mode it then adds production intervals and article data. Any
 * exception is logged and swallowed, so callers get no error signal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Deedle;
using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Model;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    public partial class PowerCalculator : IPowerCalculator
    {
        public void LoadEnergyData(DateTime startDate, DateTime endDate, TimeSpan groupByPeriod, bool calculateDetails, HashSet<Guid> producingUnitFilter = null, HashSet<Guid> powerSourceFilter = null)
        {
            try
            {
                // Every call starts from new, empty result fields, and the tasks below share them,
                // so they must be reset before any Task.Run.
                data = new PowerResults();
                data.Start = startDate;
                data.End = endDate;
                data.Currency = environment.Settings.EnergySettings.PriceCurrency.ShortName;

                powerSourceData = new ConcurrentBag<ProducingUnitPowerData>();

                co2efactorsSerie = new ConcurrentDictionary<Guid, Series<DateTime, double>>();
                data.AverageCO2eFactor = 0;
                data.EmissonValues = new List<DataLogValue>();
                
                priceSerie = new ConcurrentDictionary<Guid, Series<DateTime, double>>();
                data.AverageCost = 0;
                data.CostValues = new List<DataLogValue>();

                producingUnitPowerSourceData = new List<ProducingUnitPowerData>();

                FillMissingEnergyType();

                IEnumerable<dynamic> validatedSources = ValidatePowerSources(environment.Model.GetItems(DataRepositoryShared.RSEntityTypes.PowerSource, true));

                // A null or empty filter means no filtering. Where is deferred, so the filters run
                // when each task enumerates validatedSources.
                if (powerSourceFilter != null && powerSourceFilter.Count > 0)
                    validatedSources = validatedSources.Where(x => powerSourceFilter.Contains(x.ID));

                if (producingUnitFilter != null && producingUnitFilter.Count > 0)
                    validatedSources = validatedSources.Where(x => producingUnitFilter.Contains(x.ProducingUnit.ID));

                // Step for derived series: one hour by default, one minute when details are
                // requested.
                var calculationTimeSpan = TimeSpan.FromHours(1);
                if (calculateDetails) 
                {
                    calculationTimeSpan = TimeSpan.FromMinutes(1);
                }

                var energyTypeList = environment.Model.GetItems(new Guid("02e13860-79f9-48e8-b977-18ae4930854d"), true);

                var currentTask = 0;
                // Four fixed source tasks plus an emission and a price task per energy-type item,
                // e.g. three items give 4 + 3 × 2 = 10 slots, filled in order through currentTask.
                var allTasks = new Task[4 + energyTypeList.Count() * 2];
                // The source tasks split by which series exist, so a source with both series is
                // loaded by both plain loaders. Watt data uses groupByPeriod as its step, not
                // calculationTimeSpan.
                allTasks[currentTask++] = Task.Run(() => LoadAndCalcWattHourData(startDate, endDate, validatedSources.Where(x => x.WattHourSerie == null && x.WattSerie != null).Cast<IRSProxyItem>().ToList(), calculationTimeSpan));
                allTasks[currentTask++] = Task.Run(() => LoadWattHourData(startDate, endDate, validatedSources.Where(x => x.WattHourSerie != null).Cast<IRSProxyItem>().ToList(), calculationTimeSpan));

                allTasks[currentTask++] = Task.Run(() => LoadWattData(startDate, endDate, validatedSources.Where(x => x.WattSerie != null).Cast<IRSProxyItem>().ToList(), groupByPeriod));
                allTasks[currentTask++] = Task.Run(() => LoadAndCalcWattData(startDate, endDate, validatedSources.Where(x => x.WattHourSerie != null && x.WattSerie == null).Cast<IRSProxyItem>().ToList(), calculationTimeSpan));

                foreach (var energyType in energyTypeList)
                {
                    allTasks[currentTask++] = Task.Run(() => LoadEmissionData(startDate, endDate, calculationTimeSpan, energyType));
                    allTasks[currentTask++] = Task.Run(() => LoadPriceData(startDate, endDate, calculationTimeSpan, energyType));
                }

                // Aggregation reads what the tasks collected, so it waits for all of them. A
                // failing task surfaces here as an AggregateException.
                Task.WaitAll(allTasks);

                // The same data is aggregated twice: grouped by producing unit (flag true), then
                // by power source (flag false).
                CalculateAndPrepareEnergyData(startDate, endDate, groupByPeriod, powerSourceData.GroupBy(x => x.ProducingUnit.ID), true);
                CalculateAndPrepareEnergyData(startDate, endDate, groupByPeriod, powerSourceData.GroupBy(x => x.PowerSource), false);
                if (calculateDetails)
                {
                    LoadProductionIntervals(startDate, endDate);
                    CalculateArticleData(startDate, endDate);
                }
            }
            catch (Exception ex)
            {
                // Logged and not rethrown, so data may be left partly filled.
                log.UnhandledException(ex, "LoadEnergyData");
            }
        }
    }
}
