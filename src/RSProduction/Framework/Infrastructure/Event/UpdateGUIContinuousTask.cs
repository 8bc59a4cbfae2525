/*
 * Runs one repeating work cycle: a calculation on a background task, then a GUI update passed to
 * the dispatcher helper, then a pause of Interval milliseconds. BeginExecute starts a cycle only
 * when none is running, the task is enabled and the token is not cancelled. Calculate, UpdateGUI
 * and Sleep then follow in that order, and they share previousStep to check that order. Exceptions
 * are never rethrown; each one only raises the error count. IsCalculating is cleared only at the
 * end of Sleep, which decides when the next cycle may start.
 */
using System;
using System.Net.Cache;
using System.Threading;
using System.Threading.Tasks;
using ALNEVIO.RSProduction.Framework.Infrastructure.Threading;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.Event
{
    internal class UpdateGUIContinuousTask 
    {
        private Guid id;
        private readonly object myLock = new object();
        private readonly Action<IContinuousTaskResult> updateGUIAction;
        private bool enabled;
        private DateTime lastExecution;
        private long totalNumberOfErrors;
        private long totalNumberOfExecutions;
        private long totalNumberOfExecutionTries;
        /// <summary>
        /// Stage marker for the cycle: BeginExecute sets 0, Calculate sets 1, and UpdateGUI or a
        /// failed calculation sets 2; Sleep expects 2.
        /// </summary>
        private int previousStep = 0;
        private double averageExecutionTime;
        private double lastExecutionTime;

        private readonly IDispatcherHelper dispatcherHelper;
        /// <summary>
        /// Lets the background Calculate block until the dispatcher has finished UpdateGUI.
        /// </summary>
        private readonly ManualResetEvent updateGuiTaskFinished = new ManualResetEvent(false);
        private readonly ManualResetEvent sleep = new ManualResetEvent(false);



        public UpdateGUIContinuousTask(string name, Func<object, IContinuousTaskResult> calculationAction, Action<IContinuousTaskResult>  updateGUIAction, object parameter, int interval, IDispatcherHelper dispatcherHelper)
        {
            this.Name = name;
            this.Interval = interval;
            this.Parameter = parameter;
            this.CalculationAction = calculationAction;
            this.IsCalculating = false;
            this.id = Guid.NewGuid();
            this.updateGUIAction = updateGUIAction;
            this.enabled = true;
            this.dispatcherHelper = dispatcherHelper;
        }

        public Guid Id
        {
            get
            {
                return id;
            }
        }

        public Func<object, IContinuousTaskResult> CalculationAction { get; }

        public Action<IContinuousTaskResult> UpdateGUIAction
        {
            get
            {
                return updateGUIAction;
            }
        }

        public void BeginExecute(CancellationToken token)
        {
            // Counts every call, even skipped ones; totalNumberOfExecutions counts only started
            // cycles and is the divisor for the running average.
            totalNumberOfExecutionTries++;
            if (IsCalculating == false && enabled && !token.IsCancellationRequested)
                {
                // Set before the task starts so that calls arriving while a cycle runs are skipped
                // until Sleep clears the flag.
                IsCalculating = true;
                lastExecution = DateTime.Now;
                totalNumberOfExecutions++;
                previousStep = 0;
                Task.Factory.StartNew(()=>Calculate(token));
         }
        }

        private void Calculate(CancellationToken token)
        {
            try
            {
                if (token.IsCancellationRequested || !enabled) return;
                if (previousStep != 0) throw new InvalidOperationException("Abnormal execution order!");
                previousStep = 1;
                
                IContinuousTaskResult result = null;

                // If CalculationAction is null, this stays true and UpdateGUI runs with a null
                // result.
                var noException = true;
                if (CalculationAction != null)
                {
                    try
                    {
                        result = this.CalculationAction.Invoke(this.Parameter);
                    }
                    catch (Exception calculationException)
                    {
                        noException = false;
                        HandleException(calculationException);
                    }
                }

                    if (noException)
                    {
                        if (token.IsCancellationRequested || !enabled) return;
                        // Reset comes before Invoke so a Set left over from the previous cycle
                        // cannot release WaitOne early; UpdateGUI sets the event in its finally
                        // block, even when it returns early or throws.
                        updateGuiTaskFinished.Reset();
                        dispatcherHelper.Invoke(() => UpdateGUI(result, token));
                        updateGuiTaskFinished.WaitOne();
                    }
                    else
                    {
                        // A failed calculation jumps straight to stage 2, so Sleep's order check
                        // passes and the pause still applies.
                        previousStep = 2;
                    }

            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            finally
            {
                // Once the token is cancelled, Sleep is not scheduled, so IsCalculating stays
                // true.
                if (!token.IsCancellationRequested)
                {
                    Task.Factory.StartNew(Sleep);
                }
            }
        }

        private void UpdateGUI(IContinuousTaskResult result, CancellationToken token)
        {
            try
            {
                if (token.IsCancellationRequested || !enabled) return;
                if (previousStep != 1) throw new InvalidOperationException("Abnormal execution order!");
                previousStep = 2;
                this.updateGUIAction(result);
                // Measured from the time BeginExecute recorded, so it includes task start-up, the
                // calculation and the GUI action.
                lastExecutionTime = (DateTime.Now - lastExecution).TotalMilliseconds;
                // Running mean, for example: an average of 100 over two earlier cycles, the third
                // cycle taking 130, gives (100*2+130)/3 = 110.
                averageExecutionTime = ((averageExecutionTime * (totalNumberOfExecutions - 1)) + lastExecutionTime) / totalNumberOfExecutions;
                
                if (token.IsCancellationRequested) return;
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            finally
            {
                updateGuiTaskFinished.Set();
            }
        }

        private void Sleep()
        {
            try
            {
                // When the task is disabled, both the order check and the wait are skipped, and
                // IsCalculating is cleared at once.
                if (enabled)
                {
                    if (previousStep != 2) throw new InvalidOperationException("Abnormal execution order!");
                    // Nothing sets this event, so each wait lasts the full Interval in milliseconds.
                    sleep.WaitOne(Interval);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            finally
            {
                // This is the only place that ends a cycle, so the next BeginExecute can start
                // one.
                IsCalculating = false;
            }
        }

        /// <summary>
        /// The exception itself is dropped; only the count records it.
        /// </summary>
        private void HandleException(Exception ex)
        {
            totalNumberOfErrors++;
        }

        /// <summary>
        /// Clearing Enabled stops a running cycle at its next enabled check and keeps BeginExecute
        /// from starting new cycles.
        /// </summary>
        public bool Enabled
        {
            get
            {
                lock (myLock)
                {
                    return enabled;
                }
            }
            set
            {
                lock (myLock)
                {
                    enabled = value;
                }
            }
        }

        public bool IsCalculating { get; set; }

        public string Name { get; }

        public int Interval { get; }

        public object Parameter { get; }


    }
}
