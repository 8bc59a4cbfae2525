using System;
using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    /// <summary>
    /// A part of a unit's time in which nothing changes: the stop it lies in (Category, none
    /// outside stops), the work times running, and whether it is scheduled.
    /// </summary>
    public class PreparedIntervalDataItem
    {
        public DateTime IntervalStart { get; set; }
        public DateTime IntervalEnd { get; set; }
        public dynamic Category { get; set; }
        public List<dynamic> WorkTimes { get; set; } = new List<dynamic>();
        public bool HasWorkTime => WorkTimes.Count > 0;
        public bool HasSchedule { get; set; }
    }
}
