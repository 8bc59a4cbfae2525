/*
 * Times one execution by pairing a wall-clock start with a stopwatch. StartNew records both, and
 * Stop freezes the elapsed time and the outcome. Until Stop runs, Duration stays zero and Success
 * false.
 */
using System;
using System.Diagnostics;

namespace Library.Utils
{
    /// <summary>
    /// The timing of one execution, started by StartNew and stopped with its outcome.
    /// </summary>
    public class ExecutionTimeResult
    {
        private Stopwatch _watch;

        public string ID { get; private set; }
        public string Caption { get; private set; }
        public string Category { get; private set; }
        public DateTime Started { get; private set; }
        public TimeSpan Duration { get; private set; }
        public bool Success { get; private set; }

        public static ExecutionTimeResult StartNew(string id, string caption, string category)
        {
            // Stop depends on the stopwatch set here, so only instances made through StartNew can
            // be stopped.
            return new ExecutionTimeResult { ID = id, Caption = caption, Category = category, Started = DateTime.Now, _watch = Stopwatch.StartNew() };
        }

        /// <summary>
        /// A second call stops an already stopped watch, so Duration keeps its value and only
        /// Success is overwritten.
        /// </summary>
        public void Stop(bool success)
        {
            _watch.Stop();
            Duration = _watch.Elapsed;
            Success = success;
        }
    }
}
