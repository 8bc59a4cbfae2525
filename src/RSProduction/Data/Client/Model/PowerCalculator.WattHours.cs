/*
 * Loads summed energy readings for a set of power sources from one Flux query against the
 * installation's bucket, then turns each returned series into per-source data appended to
 * powerSourceData. Results are matched back to each source by the Metric tag, and values are
 * scaled by the source's Distribution and a unit factor. Errors are logged and swallowed, so a
 * failure leaves any entries already added.
 */
using ALNEVIO.RSProduction.Framework;
using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.Framework.Data.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
	public partial class PowerCalculator : IPowerCalculator
	{
		#region Energy calculation

        private void LoadWattHourData(DateTime startDate, DateTime endDate, IEnumerable<IRSProxyItem> powerSources, TimeSpan groupByTime)
        {
            try
            {
                // Empty input returns before querying; Count() enumerates the sequence here and
                // again below.
                if (powerSources.Count() == 0)
                    return;

                // Each source must expose WattHourSerie.ID at runtime; two sources give r.Metric
                // == "a" or r.Metric == "b".
                string filter = String.Join(" or ", powerSources.Cast<dynamic>().Select(x => $@"r.Metric == ""{x.WattHourSerie.ID.ToString()}""
"));

                // Fractional minutes are truncated, e.g. 90 seconds gives a 1m window.
                int grouping = (int)groupByTime.TotalMinutes;

                // Windows are summed, and createEmpty false drops windows with no points.
                string energyQuery = $@"from(bucket: ""{environment.Installation.InstallationID}"")
|> range(start: {GetUTCString(startDate)}, stop: {GetUTCString(endDate)})
|> filter(fn: (r) => r._measurement == ""Energy"")
|> filter(fn: (r) => r._field == ""Data"")
|> filter(fn: (r) => {filter})
|> aggregateWindow(every: {grouping}m, fn: sum, createEmpty: false)";

                List<DataLogResult> dataLogs = LoadAndDeserializeData(energyQuery);

                foreach (dynamic powerSource in powerSources)
                {
                    dynamic wattHourSerie = powerSource.WattHourSerie;

                    // One source may match several result tables; each becomes its own entry.
                    IEnumerable<DataLogResult> dataLogResult = dataLogs.Where(x => x.Tags.ContainsKey("Metric") && x.Tags["Metric"] == wattHourSerie.ID.ToString());

                    double unitScale = 1;
                    // Series with this one unit ID are divided by 1000; all others keep scale 1.
                    if (wattHourSerie.PhysicalUnit != null)
                    {
                        if (wattHourSerie.PhysicalUnit.ID == new Guid("b234bc74-d06f-4ad7-8177-38f5cff85ba1"))
                            unitScale = 1 / 1000.0;
                    }

                    foreach (var result in dataLogResult)
                    {
                        if (result != null)
                        {
                            // Distribution 0.5 with the 1/1000 scale gives 0.0005, so 2000 becomes
                            // 1.
                            double factor = powerSource.Distribution * unitScale;

                            ProducingUnitPowerData powerData = new ProducingUnitPowerData()
                            {
                                ProducingUnit = powerSource.ProducingUnit,
                                PowerSource = powerSource.ID,
                            };

                            foreach (DataLogValue value in result.Values)
                                powerData.KiloWattHourValues.Add(new DataLogValue(value.Time, value.Value * factor));

                            powerData.WattHourThreshold = powerSource.WattHourThreshold;
                            powerData.EnergyType = powerSource.EnergyType?.ID;

                            powerSourceData.Add(powerData);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged, not rethrown.
                log.UnhandledException(ex, "LoadWattHourData");
            }
        }
        #endregion
    }
}
