/*
 * Loads energy per time window for a set of power sources and adds the results to the shared
 * powerSourceData collection. It builds one Flux query over the installation's bucket covering
 * every source's watt series, runs it through LoadAndDeserializeData, and then splits the returned
 * tables by their Metric tag. Each table's values are scaled by its source's distribution factor.
 */
using ALNEVIO.RSProduction.Data.Client;
using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.UI.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    public partial class PowerCalculator : IPowerCalculator
    {
        private void LoadAndCalcWattHourData(DateTime startDate, DateTime endDate, IEnumerable<IRSProxyItem> powerSources, TimeSpan groupByTime)
        {
            try
            {
                // With no sources, no query is sent and nothing is added.
                if (powerSources.Count() == 0)
                    return;

                // Each source's WattSerie ID becomes one equality clause, and the clauses are
                // joined with "or".
                string filter = string.Join(" or ", ((IEnumerable<dynamic>)powerSources).Select(x => string.Format("r.Metric == \"{0}\"\n", x.WattSerie.ID.ToString())));

                int groupAmountMinutes = (int)groupByTime.TotalMinutes;
                int groupAmountSeconds = groupAmountMinutes * 60;
                // Converts the integral, in watts times one window, into kWh. For 15 minutes: 900
                // seconds gives 3600000 / 900 = 4000, and 1 W over 15 minutes is 0.00025 kWh. A
                // groupByTime under one minute makes the seconds zero, so this throws and the
                // catch logs it.
                decimal kWhDivisor = 3600000m / groupAmountSeconds;

                // The invariant culture keeps the decimal point as a dot in the divisor. The
                // doubled braces produce literal Flux braces.
                string flux =
                    string.Format("from(bucket: \"{0}\")\n", environment.Installation.InstallationID) +
                    "|> range(start: " + GetUTCString(startDate) + ", stop: " + GetUTCString(endDate) + ")\n" +
                    "|> filter(fn: (r) => r._measurement == \"Power\")\n" +
                    "|> filter(fn: (r) => r._field == \"Data\")\n" +
                    "|> filter(fn: (r) => " + filter + ")\n" +
                    string.Format("|> aggregateWindow(every: {0}m, fn: (tables=<-, column) =>\n", groupAmountMinutes) +
                    "tables\n" +
                    string.Format("|> integral(unit: {0}m)\n", groupAmountMinutes) +
                    string.Format("|> map(fn: (r) => ({{ r with _value: r._value / {0}}})))\n", kWhDivisor.ToString("0.0###############", CultureInfo.InvariantCulture));

                var results = LoadAndDeserializeData(flux);

                foreach (dynamic powerSource in powerSources)
                {
                    var wattSerie = powerSource.WattSerie;
                    // Tables are matched to this source by their Metric tag.
                    IEnumerable<DataLogResult> powerSourceResults = results.Where(x => x.Tags.ContainsKey("Metric") && x.Tags["Metric"] == wattSerie.ID.ToString());

                    foreach (var res in powerSourceResults)
                    {
                        if (res == null)
                            continue;

                        // For example, a distribution of 0.5 halves every kWh value.
                        double factor = powerSource.Distribution;

                        var powerData = new ProducingUnitPowerData
                        {

                            ProducingUnit = powerSource.ProducingUnit,
                            PowerSource = powerSource.ID,
                        };

                        foreach (var valResult in res.Values)
                            powerData.KiloWattHourValues.Add(new DataLogValue(valResult.Time, valResult.Value * factor));

                        powerData.WattHourThreshold = powerSource.WattHourThreshold;
                        powerData.EnergyType = powerSource.EnergyType?.ID;

                        powerSourceData.Add(powerData);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown. Entries already added to
                // powerSourceData stay there.
                log.UnhandledException(ex, nameof(LoadAndCalcWattHourData));
            }
        }
    }
}
