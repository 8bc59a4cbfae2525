/*
 * Loads the latest Power reading for each series in the installation's bucket and turns each
 * result that matches a power source into watt data, which is added to powerSourceData. Any
 * exception is logged rather than rethrown, so entries added before a failure stay in the list.
 */
using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.UI.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    public partial class PowerCalculator : IPowerCalculator
    {
        private void LoadLatestWattData(IEnumerable<IRSProxyItem> powerSources)
        {
            try
            {
                // The range from time zero with last() keeps only the newest point of each series.
                var fluxQuery = $"from(bucket: \"{environment.Installation.InstallationID}\")\n" +
                    "|> range(start: 0)\n" +
                    "|> filter(fn: (r) => r._measurement == \"Power\")\n" +
                    "|> filter(fn: (r) => r._field == \"Data\")\n" +
                    "|> last()";

                var results = LoadAndDeserializeData(fluxQuery);

                // Members are read dynamically, so a missing property fails at runtime and is
                // caught and logged below.
                foreach (dynamic powerSource in powerSources)
                {
                    var wattSerie = powerSource.WattSerie;
                    // Results are matched by their Metric tag against the watt series ID as text,
                    // and results without that tag are skipped.
                    var matching = results.Where(
                        x =>
                        x.Tags.ContainsKey("Metric") &&
                        x.Tags["Metric"] == wattSerie.ID.ToString());
                    foreach (var match in matching)
                    {

                        // Each value is scaled by this factor, which is the source's Distribution
                        // divided by 1000.
                        double wattFactor = powerSource.Distribution / 1000;
                        var powerData = new ProducingUnitPowerData
                        {
                            ProducingUnit = powerSource.ProducingUnit,
                            PowerSource = powerSource.ID,
                        };
                        foreach (var val in match.Values)
                        {
                            powerData.WattValues.Add(new DataLogValue(val.Time, val.Value * wattFactor));
                        }

                        powerData.WattThreshold = powerSource.WattThreshold;

                        // If the source has no energy type, EnergyType is left null.
                        powerData.EnergyType = powerSource.EnergyType?.ID;
                        powerSourceData.Add(powerData);
                    }

                }
            }
            catch (Exception exception) { log.UnhandledException(exception, nameof(LoadLatestWattData)); }
        }
    }
}
