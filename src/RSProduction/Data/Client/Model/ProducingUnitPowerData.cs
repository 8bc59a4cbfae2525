/*
 * A single class serves both a producing unit and each of its power sources, forming a two-level
 * tree. Children sit in PowerSources and Parent points back. Both links are plain properties, so
 * whoever builds the tree must set each side. WattValues, KiloWattHourValues, PowerSources and
 * StopData start empty. The other lists stay null until assigned.
 */
using System;
using System.Collections.Generic;
using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.Framework.Data.Model;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    /// <summary>
    /// The energy figures of a producing unit, or of one of its power sources (then in
    /// PowerSources of the unit's figures, with the unit's figures as Parent).
    /// </summary>
    public class ProducingUnitPowerData
    {
        public IRSProxyItem ProducingUnit { get; set; }
        public Guid PowerSource { get; set; }
        public Guid EnergyType { get; set; }
        public string Name { get; set; }
        public List<DataLogValue> WattValues { get; set; } = new List<DataLogValue>();
        public List<DataLogValue> KiloWattHourValues { get; set; } = new List<DataLogValue>();
        /// <summary>
        /// Unlike the two series above, this list starts null.
        /// </summary>
        public List<DataLogValue> KiloWattHourValuesPerHour { get; set; }
        public double LastWatt { get; set; }
        public double MaxWatt { get; set; }
        public double WattThreshold { get; set; }
        public double WattHourThreshold { get; set; }
        public double TotalkWh { get; set; }
        public double TotalCost { get; set; }
        public double TotalCO2e { get; set; }
        public double WasteTotalkWh { get; set; }
        public double WasteTotalCost { get; set; }
        public double WasteTotalCO2e { get; set; }
        public List<ProducingUnitPowerData> PowerSources { get; set; } = new List<ProducingUnitPowerData>();
        /// <summary>
        /// Assigning it does not add this entry to the parent's PowerSources, and adding to
        /// PowerSources does not set it.
        /// </summary>
        public ProducingUnitPowerData Parent { get; set; }
        /// <summary>
        /// The unit's intervals of unchanging stop, work time and schedule state, as
        /// PreparedIntervalDataItem describes them. Null until assigned.
        /// </summary>
        public List<PreparedIntervalDataItem> OEEIntervals { get; set; }
        public List<StopDataItem> StopData { get; set; } = new List<StopDataItem>();
        public List<ProductionStatusInterval> ProductionStatusIntervals { get; set; }
        public List<ArticleData> ArticleIntervals { get; set; }
        public List<ArticleData> ArticleData { get; set; }
    }
}
