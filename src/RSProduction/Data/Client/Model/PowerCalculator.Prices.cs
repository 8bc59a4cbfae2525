/*
 * Loads electricity prices for one energy type into the shared priceSerie map and, for one fixed
 * energy type ID, into data.AverageCost and data.CostValues. Stored price items are read and
 * resampled first. When fixed prices are off and the type has that ID, hourly spot prices are also
 * fetched with Flux queries and added to the stored series. EscapeFluxString prepares setting
 * values before they go inside Flux string literals, and LoadPriceData logs any failure instead of
 * throwing it.
 */
using Deedle;
using DataRepositoryShared;
using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Model;
using ALNEVIO.RSProduction.Framework.UI.Model;
using Newtonsoft.Json;
using System;
using System.Linq;

using IEnvironment = ALNEVIO.RSProduction.Framework.UI.Model.IEnvironment;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    public partial class PowerCalculator : IPowerCalculator
    {
        /// <summary>
        /// Nothing is returned; results land in priceSerie, data and lastPriceBeforeWindow.
        /// </summary>
        private void LoadPriceData(DateTime startDate, DateTime endDate, TimeSpan groupByPeriod, IRSProxyItem energyType)
        {
            try
            {
                // Each stored item is keyed by the date part of its Date, so each point sits at
                // midnight and is sorted by that time.
                var storedPrices = environment.Model.GetItems(RSEntityTypes.ElectricityPrice, true).Cast<dynamic>()
                    .Where(x => x.EnergyType.ID == energyType.ID)
                    .Select(x => new DataLogValue(x.Date.Date, x.Price))
                    .OrderBy(x => x.Time)
                    .ToList();

                // ExactOrSmaller carries the latest earlier price forward into each groupByPeriod
                // slot.
                var storedPriceSerie = ResampleToTimePeriod(CreateTimeSerie(CropListToStartAndEnd(startDate, endDate, storedPrices)), groupByPeriod, Lookup.ExactOrSmaller);

                // Last() throws on an empty lookback window, so with no stored price in those days
                // the outer catch logs and nothing is loaded.
                var priceBeforeStartDate = CropListToStartAndEnd(startDate.Date.AddDays(-daysToLookBack), startDate.Date, storedPrices).Last().Value;

                // The stored series alone is used for every other energy type, and for this ID
                // when fixed prices are on.
                if (environment.Settings.EnergySettings.UseFixedPrice || energyType.ID != new Guid("c8752320-5917-4710-be3b-2f70b551e33c"))
                {
                    // TryAdd keeps a series already held for this ID, whereas the spot branch
                    // below overwrites it.
                    priceSerie.TryAdd(energyType.ID, storedPriceSerie);
                    if (energyType.ID == new Guid("c8752320-5917-4710-be3b-2f70b551e33c"))
                    {
                        data.AverageCost = priceSerie[energyType.ID].Mean();
                        data.CostValues = ConvertToDataLogList(priceSerie[energyType.ID]);
                    }
                }
                else
                {
                    try
                    {
                        // Without an emission location the spot branch stops before touching
                        // priceSerie or data.
                        if (environment.Settings.EnergySettings.EmissionLocation == null)
                            return;
                        // string.Format turns a null result into an empty string, so the filter
                        // then matches an empty tag.
                        string currency = EscapeFluxString(environment.Settings.EnergySettings.PriceCurrency.ShortName);
                        string deliveryArea = EscapeFluxString(environment.Settings.EnergySettings.ElectricityDeliveryArea.DeliveryArea);
                        // The range is widened by one hour on each side, and the hourly mean
                        // window fills each hour before resampling and cropping back to start and
                        // end.
                        var flux = "from(bucket: \"RSProductionEnergyCommon\")\n" +
                            $"|> range(start: {GetUTCString(startDate.AddHours(-1))}, stop: {GetUTCString(endDate.AddHours(1))})\n" +
                            " |> filter(fn: (r) => r._measurement == \"Price\")\n" +
                            " |> filter(fn: (r) => r._field == \"Data\")\n" +
                            string.Format("|> filter(fn: (r) => r.Currency == \"{0}\")", currency) +
                            string.Format("|> filter(fn: (r) => r.DeliveryArea == \"{0}\")\n", deliveryArea) +
                            "|> aggregateWindow(every: 1h, fn: mean, createEmpty: false)";
                        var energyPriceList = LoadAndDeserializeData(flux);
                        // This query fetches the single latest price in the lookback days before
                        // startDate.
                        var beforeStartDateFlux = "from(bucket: \"RSProductionEnergyCommon\")\n" +
                            $"|> range(start: {GetUTCString(startDate.AddDays(-daysToLookBack))}, stop: {GetUTCString(startDate)})\n" +
                            "|> filter(fn: (r) => r._measurement == \"Price\")\n" +
                            "|> filter(fn: (r) => r._field == \"Data\")\n" +
                            string.Format("|> filter(fn: (r) => r.Currency == \"{0}\")", currency) +
                            string.Format("|> filter(fn: (r) => r.DeliveryArea == \"{0}\")", deliveryArea) +
                            "|> last()";
                        var spotPricesBeforeStartDate = LoadAndDeserializeData(beforeStartDateFlux).FirstOrDefault();
                        // The += adds to whatever the field already holds, so repeated calls
                        // accumulate.
                        if (spotPricesBeforeStartDate != null && spotPricesBeforeStartDate.Values.Count() > 0)
                            lastPriceBeforeWindow += spotPricesBeforeStartDate.Values.FirstOrDefault().Value;
                        // With no spot rows, an empty list over the period is used so the series
                        // still spans start to end.
                        if (energyPriceList.Count > 0)
                            spotPriceSerie = ResampleToTimePeriod(CreateTimeSerie(energyPriceList[0].Values), groupByPeriod, Lookup.ExactOrSmaller).Between(startDate, endDate);
                        else
                            spotPriceSerie = ResampleToTimePeriod(CreateTimeSerie(CreateEmptyList(startDate, endDate)), groupByPeriod, Lookup.ExactOrSmaller).Between(startDate, endDate);
                        // Spot and stored series are added key by key, and the result replaces any
                        // entry for this ID.
                        priceSerie[energyType.ID] = spotPriceSerie + storedPriceSerie;
                        data.AverageCost = priceSerie[energyType.ID].Mean();
                        data.CostValues = ConvertToDataLogList(priceSerie[energyType.ID]);
                    }
                    catch (Exception ex)
                    {
                        // Logging here leaves data as it was before the spot branch.
                        log.UnhandledException(ex, "LoadPriceData");
                    }
                }
            }
            catch (Exception ex)
            {
                log.UnhandledException(ex, "LoadPriceData");
            }
        }

        private static string EscapeFluxString(object value)
        {
            if (value == null)
                return null;
            // Backslashes are doubled before quotes are escaped; the reverse would double the
            // backslash just added. For example, a"b becomes a\"b.
            return value.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
