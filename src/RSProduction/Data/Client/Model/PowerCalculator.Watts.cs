/*
 * Builds a Flux query for the installation's bucket that takes the maximum "Power"/"Data" value in
 * each time window, then splits the returned series among the power sources by matching each
 * series' "Metric" tag to a source's watt series ID. Each match becomes a scaled
 * ProducingUnitPowerData appended to the shared powerSourceData collection. Errors are logged, not
 * rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.Framework.Data;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.UI.Model;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    public partial class PowerCalculator : IPowerCalculator
    {
        private void LoadWattData(DateTime startDate, DateTime endDate, IEnumerable<IRSProxyItem> powerSources, TimeSpan groupByTime)
        {
            try
            {
                // The cast truncates, so a 90-second grouping becomes a 1-minute window.
                var durationInMinutes = (int) groupByTime.TotalMinutes;
                var query = $"from(bucket: \"{environment.Installation.InstallationID}\")\n" +
                        $"|> range(start: {GetUTCString(startDate)}, stop: {GetUTCString(endDate)})\n" +
                            "|> filter(fn: (r) => r._measurement == \"Power\")\n" +
                            "|> filter(fn: (r) => r._field == \"Data\")\n" +
                            $"|> aggregateWindow(every: {durationInMinutes}m, fn: max, createEmpty: false)";

                var result = LoadAndDeserializeData(query);

                // Sources are dynamic, so their members are resolved only at runtime.
                foreach (dynamic powerSource in powerSources)
                {
                    var wattSerie = powerSource.WattSerie;
                    var wattResult = result.Where(x => x.Tags.ContainsKey("Metric") && x.Tags["Metric"] == wattSerie.ID.ToString());
                    foreach (var serie in wattResult)
                    {
                        // Every value in the series is multiplied by Distribution divided by 1000.
                        double wattFactor = powerSource.Distribution / 1000;
                        var powerData = new ProducingUnitPowerData {ProducingUnit = powerSource.ProducingUnit, PowerSource = powerSource.ID};
                        foreach (var value in serie.Values)
                            powerData.WattValues.Add(new DataLogValue(value.Time, value.Value * wattFactor));
                        if (powerData.WattValues.Any())
                        {
                            // Sorting by time makes LastWatt the latest reading whatever order the
                            // series came back in. An empty series leaves LastWatt unset.
                            powerData.LastWatt = powerData.WattValues.OrderBy(v => v.Time).Last().Value;
                        }
                        powerData.WattThreshold = powerSource.WattThreshold;
                        powerData.EnergyType = powerSource.EnergyType?.ID;
                        powerSourceData.Add(powerData);
                    }
                }
            }
            catch (Exception ex)
            {
                // Records added before the failure stay in powerSourceData.
                log.UnhandledException(ex, "LoadWattData");
            }
        }
    }
}
