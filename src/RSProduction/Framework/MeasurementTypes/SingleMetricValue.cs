using System;
using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Framework.MeasurementTypes
{
    /// <summary>
    /// A measured value as the metrics API takes it: time, value, measurement (the physical
    /// quantity) and the tags that name its series.
    /// </summary>
    public class SingleMetricValue
    {
        /// <summary>
        /// The type names the kind of value the caller sends.
        /// </summary>
        public SingleMetricValue(Type valueType, DateTime time, double value, string measurement, Dictionary<string, string> tags)
        {
            Time = time;
            Value = value;
            Measurement = measurement;
            Tags = tags;
        }

        public DateTime Time { get; }
        public double Value { get; }
        public string Measurement { get; }
        public Dictionary<string, string> Tags { get; }
    }
}
