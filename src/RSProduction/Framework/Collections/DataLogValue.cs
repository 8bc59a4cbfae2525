using System;

namespace ALNEVIO.RSProduction.Framework.Collections
{
    /// <summary>
    /// One value of a time series.
    /// </summary>
    public class DataLogValue
    {
        public DataLogValue(DateTime time, double value)
        {
            Time = time;
            Value = value;
        }

        /// <summary>
        /// The same value; the type names the kind of value the caller reads it as.
        /// </summary>
        public DataLogValue(Type valueType, DateTime time, double value)
            : this(time, value)
        {
        }

        public DateTime Time { get; }
        public double Value { get; }
    }
}
