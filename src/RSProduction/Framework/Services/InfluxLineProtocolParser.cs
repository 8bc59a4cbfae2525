/*
 * Splits one line-protocol text line into measurement, tags, fields and timestamp, keeping tag and
 * field values as strings.
 */
using System;
using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Framework.Services
{
    internal class InfluxLine
    {
        public string Measurement { get; set; }
        public Dictionary<string, string> Tags { get; set; }
        public Dictionary<string, string> Fields { get; set; }
        public long Timestamp { get; set; }
    }

    internal class InfluxLineParser
    {
        /// <summary>
        /// The line is split on spaces, and a timestamp is read only when there are exactly three
        /// parts; otherwise Timestamp stays 0. Tags and fields are split at '=', so a pair without
        /// '=' throws and a repeated key keeps the last value. "Power,unit=A1 Data=2.5 1700" gives
        /// measurement Power, tag unit=A1, field Data="2.5" and timestamp 1700.
        /// </summary>
        public static InfluxLine Parse(string line)
        {
            var result = new InfluxLine();
            var parts = line.Split(' ');
            if (parts.Length < 2)
            {
                throw new Exception("Invalid line format");
            }

            // Parse measurement and tags
            var tags = parts[0].Split(',');
            result.Measurement = tags[0];
            result.Tags = new Dictionary<string, string>();
            for (int i = 1; i < tags.Length; i++)
            {
                var tag = tags[i].Split('=');
                result.Tags[tag[0]] = tag[1];
            }

            // Parse fields
            var fields = parts[1].Split(',');
            result.Fields = new Dictionary<string, string>();
            for (int i = 0; i < fields.Length; i++)
            {
                var field = fields[i].Split('=');
                result.Fields[field[0]] = field[1];
            }

            // Parse timestamp if present
            if (parts.Length == 3)
            {
                result.Timestamp = long.Parse(parts[2]);
            }

            return result;
        }
    }
}
