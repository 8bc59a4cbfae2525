using System;

namespace Library.DataProxy.Model
{
    /// <summary>
    /// A stop or a cycle of a producing unit as the stop maintenance compares them: its period and
    /// the record it comes from.
    /// </summary>
    public class ProductionEvent
    {
        /// <summary>
        /// Stops sort before cycles that start at the same time.
        /// </summary>
        public enum EventType
        {
            CategorizedStop,
            Cycle
        }

        public EventType Type { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public dynamic Item { get; set; }
    }
}
