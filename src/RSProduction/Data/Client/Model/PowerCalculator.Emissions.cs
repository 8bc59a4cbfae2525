/*
 * Builds an hourly-or-coarser CO2e factor series for one energy type and caches it in
 * co2efactorsSerie by energy type ID. CO2e items from the model are tried first. If the model has
 * none and the energy type is the fixed ID, the data comes instead from a Flux query on the
 * emission location's country, and the values are scaled down by 1000. For the fixed ID, the
 * series mean and its list form are written into this.data. Exceptions are logged and not
 * rethrown, so callers may find no cached entry.
 */
using Deedle;
using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Library.DataProxy;
using ALNEVIO.RSProduction.Framework.UI.Model;
using DataRepositoryShared;
using Unity;
using System.Windows;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    public partial class PowerCalculator : IPowerCalculator
    {

        private void LoadEmissionData(DateTime startDate, DateTime endDate, TimeSpan groupByPeriod, IRSProxyItem energyType)
        {
            try
            {
                var emissionData = (from x in environment.Model.GetItems(RSEntityTypes.CO2e, true).Cast<dynamic>() where x.EnergyType.ID == energyType.ID select new DataLogValue(x.Date.Date, x.Value)).OrderBy(x => x.Time).ToList();
                // The model path is taken when the model has rows for this type, or for any other
                // energy type even with no rows; in that case an empty list is cropped and
                // resampled. Only the fixed ID with no model rows reaches the query.
                if (emissionData.Count() > 0 || energyType.ID != new Guid("c8752320-5917-4710-be3b-2f70b551e33c"))
                {
                    // TryAdd keeps an entry already there for this energy type ID.
                    co2efactorsSerie.TryAdd(energyType.ID, ResampleToTimePeriod(CreateTimeSerie(CropListToStartAndEnd(startDate, endDate, emissionData)), groupByPeriod, Lookup.ExactOrGreater));
                    // Other energy types only cache their series; only the fixed ID publishes the
                    // average and values.
                    if (energyType.ID == new Guid("c8752320-5917-4710-be3b-2f70b551e33c"))
                    {
                        this.data.AverageCO2eFactor = co2efactorsSerie[energyType.ID].Mean();
                        this.data.EmissonValues = this.ConvertToDataLogList(co2efactorsSerie[energyType.ID]);
                    }
                    return;
                }

                try
                {
                    if (environment.Settings.EnergySettings.EmissionLocation == null)
                        return;
                    string country = environment.Settings.EnergySettings.EmissionLocation.CountryName;
                    // Backslashes are escaped first so that the backslashes added for quotes and
                    // dollars are not doubled. This keeps the country inside the Flux string
                    // literal. A null country interpolates as an empty string.
                    country = country?.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$");
                    //enery data with a window
                    string query = $"from(bucket: \"RSProductionEnergyCommon\")\n|> range(start: {GetUTCString(startDate.AddHours(-1))}, stop: {GetUTCString(endDate.AddHours(1))})\n|> filter(fn: (r) => r._measurement == \"CO2e\")\n|> filter(fn: (r) => r._field == \"Data\")\n|> filter(fn: (r) => r.CountryName == \"{country}\")\n|> aggregateWindow(every: 1h, fn: mean, createEmpty: false)";
                    // This query pads the range by an hour on each side and averages into 1h
                    // windows, skipping empty ones.
                    List<DataLogResult> emissionResults = this.LoadAndDeserializeData(query);
                    //Last value single
                    string queryLastMeasurement = $"from(bucket: \"RSProductionEnergyCommon\")\n|> range(start: {GetUTCString(startDate.AddDays(-daysToLookBack))}, stop: {GetUTCString(startDate)})\n|> filter(fn: (r) => r._measurement == \"CO2e\")\n|> filter(fn: (r) => r._field == \"Data\")\n|> filter(fn: (r) => r.CountryName == \"{country}\")|> last()";
                    // Takes the last CO2e value in the daysToLookBack days before startDate;
                    // lastEmissonBeforeWindow falls back to 0 when there is none.
                    DataLogResult lastMeasurement = LoadAndDeserializeData(queryLastMeasurement).FirstOrDefault();
                    if (lastMeasurement != null && lastMeasurement.Values.Count() > 0)
                        lastEmissonBeforeWindow = lastMeasurement.Values.FirstOrDefault().Value;
                    else
                        lastEmissonBeforeWindow = 0;

                    // Only the first result table is used; with no results, an empty list spanning
                    // startDate to endDate is resampled instead.
                    if (emissionResults.Count > 0)
                    {
                        // If the last point is before endDate, its value is repeated at endDate.
                        // For example, a last point at 22:00 with endDate 23:59 adds 23:59 with
                        // the same value.
                        if (emissionResults[0].Values.Last().Time < endDate)
                        {
                            List<DataLogValue> values = new List<DataLogValue>(emissionResults[0].Values);
                            values.Add(new DataLogValue(endDate, emissionResults[0].Values.Last().Value));
                            co2efactorsSerie.TryAdd(energyType.ID, ResampleToTimePeriod(CreateTimeSerie(values), groupByPeriod, Lookup.ExactOrGreater));
                        }
                        else
                            co2efactorsSerie.TryAdd(energyType.ID, ResampleToTimePeriod(CreateTimeSerie(emissionResults[0].Values), groupByPeriod, Lookup.ExactOrGreater));
                    }
                    else
                        co2efactorsSerie.TryAdd(energyType.ID, ResampleToTimePeriod(CreateTimeSerie(CreateEmptyList(startDate, endDate)), groupByPeriod, Lookup.ExactOrGreater));

                    // The scaling by 1000 applies only on the query path; model-path series are
                    // cached unscaled.
                    co2efactorsSerie[energyType.ID] /= 1000;

                    this.data.AverageCO2eFactor = co2efactorsSerie[energyType.ID].Mean();
                    this.data.EmissonValues = this.ConvertToDataLogList(co2efactorsSerie[energyType.ID]);
                }
                catch (Exception error)
                {
                    // A failure here leaves this.data unchanged, though the series may already be
                    // cached.
                    log.UnhandledException(error, nameof(LoadEmissionData));
                }

            }
            catch (Exception error)
            {
                log.UnhandledException(error, nameof(LoadEmissionData));
            }
        }
    }
}
