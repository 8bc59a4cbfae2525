/*
 * Plain containers for parsed time-series responses: each data point has a time, named fields and
 * string tags, grouped under an optional measurement name.
 */
using ALNEVIO.RSProduction.Framework.UI.Model;
using System;
using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Framework.Services
{
    public class CsvDataPoint
    {
        public DateTime Time { get; set; }
        /// <summary>
        /// Fields here are numeric only; every collection starts empty rather than null, so parsers
        /// can add to it directly.
        /// </summary>
        public Dictionary<string, double> Fields { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, string> Tags { get; set; } = new Dictionary<string, string>();

      
    }

    public class CsvData
    {
        public string Measurement { get; set; }
        public List<CsvDataPoint> DataPoints { get; set; } = new List<CsvDataPoint>();
    }

    public class QueryResult
    {
        public String Measurement { get; set; }
        public List<QueryResultDataPoint> DataPoints { get; set; } = new List<QueryResultDataPoint>();
    }

    public class QueryResultDataPoint
    {
        public DateTime Time { get; set; }
        /// <summary>
        /// Typed as object so a field can hold a number or text, unlike the double-only fields of
        /// CsvDataPoint.
        /// </summary>
        public Dictionary<string, object> Fields { get; set; } = new Dictionary<string, object>();
        public Dictionary<string, string> Tags { get; set; } = new Dictionary<string, string>();
        
    }
}
