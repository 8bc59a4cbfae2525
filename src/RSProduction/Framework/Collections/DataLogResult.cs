using System.Collections.Generic;
using System.Linq;

namespace ALNEVIO.RSProduction.Framework.Collections
{
    /// <summary>
    /// A time series: its tags, or its dimensions and hash, and its values.
    /// </summary>
    public class DataLogResult
    {
        public DataLogResult(Dictionary<string, string> tags, List<DataLogValue> values)
        {
            Tags = tags;
            Values = values;
        }

        public DataLogResult(string[] dimensions, long hash, IEnumerable<DataLogValue> values)
        {
            Dimensions = dimensions;
            Hash = hash;
            Values = values?.ToList();
        }

        public Dictionary<string, string> Tags { get; }
        public string[] Dimensions { get; }
        public long Hash { get; }
        public List<DataLogValue> Values { get; }
    }
}
