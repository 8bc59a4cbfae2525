// Stand-in for the hub's time-series webhooks: values are kept by their dimensions (a series per
// distinct list of dimensions, hashed to its id) and the queries answer from them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Stubs.Servers
{
    public class TimeSeries
    {
        private readonly Dictionary<string, List<(DateTime Time, double Value)>> _series = new Dictionary<string, List<(DateTime Time, double Value)>>();

        /// <summary>
        /// Answers a webhook call, or null for an unknown webhook.
        /// </summary>
        public JObject Call(JObject body)
        {
            string[] dimensions = ((string)body["dimensions"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            lock (_series)
            {
                switch ((string)body["webhookId"])
                {
                    case "086ffd33-f508-48fc-b921-ad3d1aadac20":
                        foreach (var item in ((string)body["values"]).Split('§'))
                        {
                            var parts = item.Split('|');
                            if (!_series.ContainsKey(parts[2]))
                                _series[parts[2]] = new List<(DateTime Time, double Value)>();
                            _series[parts[2]].Add((Time(parts[0]), double.Parse(parts[1], CultureInfo.InvariantCulture)));
                        }
                        return new JObject();
                    case "ea9cd7b8-18a4-44b6-aace-8f4802783fcf":
                        return new JObject { ["Result"] = Values(string.Join(",", dimensions), body) };
                    case "79632763-1c50-4ec6-b132-38c7d76a03b9":
                        return new JObject { ["Result"] = new JArray(Matching(dimensions).Select(k => Result(k, Values(k, body)))) };
                    case "4655cfe4-00c7-4ba5-a0bd-72960f420e17":
                        return new JObject { ["Result"] = new JArray(Matching(dimensions).Select(k => Result(k, null))) };
                    case "0c27e825-7d7a-40d1-a17f-f6a71ba70c28":
                        return new JObject { ["Result"] = new JArray(Matching(dimensions).Where(k => Values(k, body).Count > 0).Select(k => Result(k, null))) };
                    case "cf2bc55f-6f7a-449e-b908-2af82f7e18a2":
                        string key = _series.Keys.FirstOrDefault(k => Hash(k) == (long)body["hash"]);
                        return new JObject { ["Result"] = key == null ? null : Result(key, Values(key, body)) };
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// The series that have all the dimensions asked for.
        /// </summary>
        private IEnumerable<string> Matching(string[] dimensions)
        {
            return _series.Keys.Where(k => dimensions.All(d => k.Split(',').Contains(d))).ToList();
        }

        private JArray Values(string key, JObject body)
        {
            DateTime start = Time((string)body["start"]), end = Time((string)body["end"]);
            return new JArray((_series.TryGetValue(key, out var values) ? values : new List<(DateTime Time, double Value)>())
                .Where(v => v.Time >= start && v.Time <= end).OrderBy(v => v.Time)
                .Select(v => new JObject { ["Time"] = v.Time.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture), ["Value"] = v.Value }));
        }

        private static JObject Result(string key, JArray values)
        {
            return new JObject { ["Hash"] = Hash(key), ["Dimensions"] = new JArray(key.Split(',')), ["Values"] = values };
        }

        private static long Hash(string key)
        {
            return Math.Abs(BitConverter.ToInt64(MD5.HashData(Encoding.UTF8.GetBytes(key)), 0));
        }

        private static DateTime Time(string text)
        {
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
    }
}
