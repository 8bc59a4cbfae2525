using System;
using System.Windows.Media;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    /// <summary>
    /// A part of a unit's status timeline (stop, production, schedule or idle) with its energy.
    /// </summary>
    public class ProductionStatusInterval
    {
        public Brush StatusColor { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public double kWh { get; set; }
        public double Emisson { get; set; }
        public double Cost { get; set; }
    }
}
