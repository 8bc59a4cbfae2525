/*
 * Runs a supplied action with a fixed parameter on a thread-pool task each time BeginExecute is
 * called, unless the task is disabled or the previous run and the pause after it are still going.
 * All methods share the _isCalculating flag. BeginExecute sets it and starts ExecuteAction.
 * ExecuteAction runs the action, updates the timing figures, then starts Sleep. Sleep waits up to
 * the interval and clears the flag. If the action fails, HandleException clears the flag instead.
 * The counters for tries, executions and errors, and the average run time, live in plain fields.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using ALNEVIO.RSProduction.Framework.Infrastructure.Event;

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    internal class ContinuousTask
    {
        /// <summary>
        /// Only the Enabled property takes this lock; the other fields are read and written without
        /// it.
        /// </summary>
        readonly object _lock = new object();

        private Guid _id;
        private Action<object> _action;
        private bool _enabled;
        private DateTime _lastExecution;

        // Performance measures
        private long _totalNumberOfErrors;
        private long _totalNumberOfExecutions;
        private long _totalNumberOfExecutionTries;
        private double _averageExecutionTime;
        private double _lastExecutionTime;

        /// <summary>
        /// Busy flag: while it is true, BeginExecute only counts a try and starts nothing.
        /// </summary>
        private bool _isCalculating;

        private string _name;

        /// <summary>
        /// Passed to WaitOne, so it is in milliseconds; 0 makes the pause after a run return at
        /// once.
        /// </summary>
        private int _interval = 0;
        private object _parameter;

        private int _previousStep = 0;
        /// <summary>
        /// Created unsignaled; this class only waits on it, so each pause lasts the full interval.
        /// </summary>
        ManualResetEvent _sleep = new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// The task starts enabled and idle, with a new random Id.
        /// </summary>
        public ContinuousTask(string name, Action<object> action, object parameter, int interval)
        {
            _id = Guid.NewGuid();
            _name = name;
            _action = action;
            _enabled = true;
            _isCalculating = false;
            _interval = interval;
            _parameter = parameter;
        }

        /// <summary>
        /// Read only id
        /// </summary>
        public Guid Id
        {
            get
            {
                return _id;
            }
        }


        /// <summary>
        /// Returns the same delegate given to the constructor, not a wrapper.
        /// </summary>
        public Action<object> UpdateGUIAction
        {
            get
            {
                return _action;
            }
        }

        /// <summary>
        /// Every call counts as a try, but a run starts only when idle and enabled. Example: with a
        /// 1000 ms interval, a 200 ms action and calls every 100 ms, about one call in twelve
        /// starts a run.
        /// </summary>
        public void BeginExecute()
        {
            
            _totalNumberOfExecutionTries++;

            if (!_isCalculating && _enabled)
            {
                // The start time is taken before the task is queued, so the measured time also
                // includes the scheduling delay.
                _lastExecution = DateTime.Now;
                _totalNumberOfExecutions++;
                _isCalculating = true;

                // Returns at once; the caller never waits for the action.
                Task.Factory.StartNew(ExecuteAction);

            }
        }

        private void ExecuteAction()
        {
            try
            {

                _action(_parameter);
                _lastExecutionTime = (DateTime.Now - _lastExecution).TotalMilliseconds;
                // Running mean, with n already raised in BeginExecute: an old mean of 100 ms, n =
                // 3 and a last run of 160 ms give (100*2 + 160)/3 = 120 ms.
                _averageExecutionTime = (_averageExecutionTime * (_totalNumberOfExecutions - 1) + _lastExecutionTime) / _totalNumberOfExecutions;

                // The busy flag stays set through this pause, so the interval is the least gap
                // between the end of one run and the start of the next.
                Task.Factory.StartNew(Sleep);

            }
            catch (Exception ex)
            {
                // After a failure there is no pause and no timing update, so the next BeginExecute
                // can run at once.
                HandleException(ex);
            }
        }

        private void Sleep()
        {
            try
            {
                _sleep.WaitOne(_interval);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            finally
            {
                // Clears the flag even if the wait throws, so the task cannot stay busy.
                _isCalculating = false;
            }
        }

        /// <summary>
        /// Counts the error and frees the task for the next BeginExecute.
        /// </summary>
        private void HandleException(Exception ex)
        {
            _totalNumberOfErrors++;
            _isCalculating = false;
        }


        public bool Enabled
        {
            get
            {
                lock (_lock)
                {
                    return _enabled;
                }

            }
            set
            {
                lock (_lock)
                {
                    _enabled = value;
                }

            }
        }





        /// <summary>
        /// The setter lets outside code change the busy flag directly, bypassing the run and pause
        /// cycle.
        /// </summary>
        public bool IsCalculating
        {
            get
            {
                return _isCalculating;
            }
            set
            {
                _isCalculating = value;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public int Interval
        {
            get
            {
                return _interval;
            }
        }

        public object Parameter 
        { 
            get
            { 
                return _parameter; 
            }
        }

        
    }
}
