using System.Collections.Generic;

namespace Library.Utils
{
    /// <summary>
    /// The last thousand execution timings of the session.
    /// </summary>
    public class ExecutionTimeResults
    {
        private const int Capacity = 1000;
        private readonly Queue<ExecutionTimeResult> _results = new Queue<ExecutionTimeResult>();

        /// <summary>
        /// Stops the timing with its outcome and keeps it.
        /// </summary>
        public void Add(ExecutionTimeResult result, bool success)
        {
            result.Stop(success);
            lock (_results)
            {
                _results.Enqueue(result);
                if (_results.Count > Capacity)
                    _results.Dequeue();
            }
        }
    }
}
