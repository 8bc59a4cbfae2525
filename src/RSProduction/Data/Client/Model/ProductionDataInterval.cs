using System;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    /// <summary>
    /// A period of a producing unit that OEE figures are calculated for; an open end means now.
    /// </summary>
    public class ProductionDataInterval
    {
        public dynamic ProducingUnit { get; set; }
        public DateTime IntervalStart { get; set; }
        public DateTime? IntervalEnd { get; set; }
    }
}
