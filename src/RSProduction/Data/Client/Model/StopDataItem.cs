using System;
using System.Windows.Media;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    /// <summary>
    /// A stop, or the stops of one reason, with the energy used during it.
    /// </summary>
    public class StopDataItem
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public double Duration { get; set; }
        public Color StopCodeColor { get; set; }
        public string StopCodeName { get; set; }
        public double kWh { get; set; }
        public double Cost { get; set; }
        public double Emisson { get; set; }
        public int Count { get; set; }
    }
}
