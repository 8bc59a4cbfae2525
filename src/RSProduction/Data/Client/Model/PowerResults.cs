/*
 * Holds the result data that IPowerCalculator exposes as Data, with no logic. It carries totals
 * for the whole period, split into production and waste. DataLogValue series feed charts, and
 * there are per-unit entries and stop data.
 */
using System;
using System.Collections.Generic;
using ALNEVIO.RSProduction.Framework.Collections;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    /// <summary>
    /// The energy figures of a period: totals, averages, waste, series and the figures per
    /// producing unit.
    /// </summary>
    public class PowerResults
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Currency { get; set; }
        public double AverageCO2eFactor { get; set; }
        public double AverageCost { get; set; }
        public double TotalCO2e { get; set; }
        public double TotalCost { get; set; }
        /// <summary>
        /// The period total. The Production and Waste totals further down give its two parts.
        /// </summary>
        public double TotalkWh { get; set; }
        public double TotalMaxWatt { get; set; }
        public double LastWatt { get; set; }
        public double WattThreshold { get; set; }
        public double WattHourThreshold { get; set; }
        public double WasteTotalkWh { get; set; }
        public double WasteTotalCost { get; set; }
        public double WasteTotalCO2e { get; set; }
        public double ProductionTotalkWh { get; set; }
        public double ProductionTotalCost { get; set; }
        public double ProductionTotalCO2e { get; set; }
        public List<DataLogValue> EmissonValues { get; set; }
        public List<DataLogValue> CostValues { get; set; }
        public List<DataLogValue> TotalWattHourValues { get; set; }
        public List<DataLogValue> TotalWattHourValuesPerHour { get; set; }
        public List<DataLogValue> TotalWattValues { get; set; }
        /// <summary>
        /// This is the only list that starts empty, so per-unit entries can be added at once. The
        /// series lists and TotalStopData stay null until assigned, so readers must check them.
        /// </summary>
        public List<ProducingUnitPowerData> ProducingUnitData { get; set; } = new List<ProducingUnitPowerData>();
        public List<StopDataItem> TotalStopData { get; set; }
    }
}
