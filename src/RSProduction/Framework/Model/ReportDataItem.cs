using System;
using System.Collections.Generic;
using ALNEVIO.RSProduction.Framework.Data.Model;

namespace ALNEVIO.RSProduction.Framework.Model
{
    /// <summary>
    /// One row of a report: the periods and records it is about, its group, its value and the
    /// record it came from.
    /// </summary>
    public class ReportDataItem
    {
        public List<DimensionInterval> DimensionIntervals { get; set; } = new List<DimensionInterval>();
        public string GroupCaption { get; set; }
        public object Color { get; set; }
        public DateTime Date { get; set; }
        public string DisplayPoint { get; set; }
        public double DataPoint { get; set; }
        public IComparable GroupSortKey { get; set; }
        public dynamic Payload { get; set; }
    }
}
