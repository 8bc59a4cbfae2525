
/*
 * Loads energy series for a set of power sources and turns them into per-minute power values. The
 * method builds a Flux query over the installation's bucket, keeps only the requested series, and
 * sums their energy into fixed windows. It then matches each result series back to its source by
 * the Metric tag. Each window's energy becomes average power, repeated once per minute, and is
 * appended to the shared powerSourceData list.
 */
using Unity;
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
        private void LoadAndCalcWattData(DateTime startDate, DateTime endDate, IEnumerable<IRSProxyItem> powerSources, TimeSpan groupByTime)
        {
            try
            {
                // With no sources there would be no metric filter to build, so nothing is queried
                // or added.
                if (powerSources.Count() == 0)
                    return;


                // Sources are read as dynamic, so WattHourSerie, ID and the other members are
                // resolved at run time. The series IDs are joined with " or " into one predicate.
                var filter = string.Join(" or ", powerSources.Cast<dynamic>().Select(x => string.Format("r.Metric == \"{0}\"\n", x.WattHourSerie.ID.ToString())));

                // The cast drops fractional minutes from the window length.
                var minutes = (int)groupByTime.TotalMinutes;
                var unitScale = 1.0;

                var fluxCommand = 
                    string.Format("from(bucket: \"{0}\")\n", (object)environment.Installation.InstallationID) +
                    "|> range(start: " + GetUTCString(startDate) + ", stop: " + GetUTCString(endDate) + ")\n" +
                    "|> filter(fn: (r) => r._measurement == \"Energy\")\n" +
                    "|> filter(fn: (r) => r._field == \"Data\")\n" +
                    "|> filter(fn: (r) => " + filter + ")\n" + 
                    string.Format("|> aggregateWindow(every: {0}m, fn: sum, createEmpty: false)", minutes)
                    ;
                var results = LoadAndDeserializeData( fluxCommand );                

                foreach(dynamic powerSource in powerSources)
                {
                    var wattHourSerie = powerSource.WattHourSerie;
                    foreach (var logResult in results.Where(x => x.Tags.ContainsKey("Metric") && x.Tags["Metric"] == wattHourSerie.ID.ToString()))
                    {
                        if (logResult != null)
                        {
                            var unitPowerData = new ProducingUnitPowerData
                            {
                                ProducingUnit = powerSource.ProducingUnit,
                                PowerSource = powerSource.ID,
                            };
                            
                            var vals = logResult.Values.ToList();

                            unitScale = 1.0;
                            // When the series' physical unit matches this fixed ID, values are
                            // scaled by 0.001.
                            if (wattHourSerie.PhysicalUnit != null && wattHourSerie.PhysicalUnit.ID == Guid.Parse("b234bc74-d06f-4ad7-8177-38f5cff85ba1"))
                                unitScale = 0.001;

                            double wattFactor = powerSource.Distribution * unitScale;
                                                        
                            // Each point's energy is divided by the time since the previous point.
                            // For example, a 250 sum after a 15-minute gap gives 250 / 0.25 = 1000
                            // for each of 15 minutes. The first point only marks a start time, and
                            // its own value is never used.
                            for (int i = 0; i < vals.Count()-1; i++)
                            {
                                var gap = (vals[i + 1].Time - vals[i].Time);
                                var averagePower = vals[i + 1].Value / gap.TotalHours;
                                
                                // For a fractional gap, the count of minutes rounds up, so a
                                // 15.5-minute gap yields 16 values.
                                for (int j = 0; j < gap.TotalMinutes; j++)
                                {
                                    unitPowerData.WattValues.Add(new DataLogValue(vals[i].Time.AddMinutes(j), averagePower * wattFactor));
                                }
                                
                            }
                            unitPowerData.WattThreshold = powerSource.WattThreshold;
                            unitPowerData.EnergyType = powerSource.EnergyType?.ID;
                            powerSourceData.Add(unitPowerData);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so powerSourceData may keep the entries
                // already added.
                log.UnhandledException(ex, "LoadAndCalcWattData");
            }
        }

    }
}
