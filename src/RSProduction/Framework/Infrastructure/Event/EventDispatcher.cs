/*
 * Dispatches system events to three kinds of handler: workflows bound to an event's type name
 * through binding items in the data model, workflows attached directly to a system event item, and
 * in-process actions registered per CLR type. Events arrive through RaiseEvent or the messenger,
 * and each runs through HandleEvent in that order. Workflow runs either go to a bounded,
 * priority-tiered action queue served by up to a set number of worker tasks, or run inline on the
 * caller's thread with a per event type and workflow guard against overlap. Binding lookups are
 * cached for ten seconds per type name, and built workflow components are cached by ID and hash
 * and cloned for each run. StartEventThreads launches timer loops and a continuous GUI task
 * poller, which StopEventThreads or Dispose stop through one shared token and one shared wait
 * handle.
 */
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.Threading;
using ALNEVIO.RSProduction.Framework.Workflow;
using ALNEVIO.RSProduction.Framework.Workflow.ComponentModel;
using Unity;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.Event
{
    using ALNEVIO.RSProduction.Framework.Collections;
    using ALNEVIO.RSProduction.Framework.Data.Model;
    using ALNEVIO.RSProduction.Utils;
    using DataRepositoryShared;

    /// <summary>
    /// Shares threadSafeLock across _actionQueue, _runningActions and _runningWorkers. Shares
    /// _dictLock across the continuous GUI tasks and _executingWorkflowLock across the legacy
    /// overlap guard, so each of these groups is changed only under its own lock.
    /// </summary>
    public class EventDispatcher : IEventDispatcher, IDisposable
    {
        #region Fields

        IExecutor _executor;
        IUnityContainer _container;
        ILog _log;
        IComponentFactory _componentFactory;
        IMessenger _messenger;
        IDispatcherHelper _dispatcherHelper;
        /// <summary>
        /// The one token for the timer loops, the continuous GUI tasks and EnableContinuousGuiTask
        /// runs. Nothing here replaces it after StopEventThreads cancels it or Dispose disposes it.
        /// </summary>
        CancellationTokenSource _tokenSource;

        IDataModel _model;
        private ALNEVIO.RSProduction.Framework.UI.Model.IEnvironment _environment;
        /// <summary>
        /// Resolved on first use under _lock, so concurrent first callers share one resolved
        /// instance.
        /// </summary>
        private ALNEVIO.RSProduction.Framework.UI.Model.IEnvironment Environment
        {
            get
            {
                lock (_lock)
                {
                    if (_environment == null)
                        _environment = _container.Resolve<ALNEVIO.RSProduction.Framework.UI.Model.IEnvironment>();
                    return _environment;
                }
            }
        }

        #endregion

        #region Constructors

        public EventDispatcher(IExecutor executor, IUnityContainer container, ILog log, IMessenger messenger,
                               IDispatcherHelper dispatcherHelper)
        {
            _executor = executor;
            _container = container;
            _log = log;
            // Resolved eagerly, so IComponentFactory must be registered in the container before
            // the dispatcher is built.
            _componentFactory = _container.Resolve<IComponentFactory>();
            _messenger = messenger;
            _dispatcherHelper = dispatcherHelper;
            _tokenSource = new CancellationTokenSource();

            // Events sent over the messenger go straight to HandleEvent, so unlike RaiseEvent they
            // are not counted in the client statistics.
            _messenger.Register<ISystemEvent>(this, HandleEvent);

            // Each type name's lookup result is reused for ten seconds, so bindings saved to the
            // model can take up to that long to take effect. The loader returns null when nothing
            // matches.
            _systemEventBindings = new ThreadSafeTimeCache<string, List<EventBinding>>(new TimeSpan(0, 0, 10), GetConnectedSystemEventBindings);
            _systemEventWorkflowCache = new ThreadSafeTimeCache<string, List<EventBinding>>(new TimeSpan(0, 0, 10), GetConnectedWorkflows);

            // Keyed by workflow item ID and filled by LoadWorkflowComponent.
            _workflowCache = new ConcurrentDictionary<Guid, IComponent>();
        }

        #endregion

        #region Public Properties

        private IDataModel Model
        {
            get
            {
                if (_model == null)
                {
                    _model = _container.Resolve<IDataModel>();
                }
                return _model;
            }
        }

        private IClientStatisticService _statistics = null;
        /// <summary>
        /// Stays null while IClientStatisticService is not registered, so every caller checks for
        /// null. The registration check repeats on each access until the service appears.
        /// </summary>
        private IClientStatisticService Statistics
        {
            get
            {
                if (_statistics == null)
                    if (_container.IsRegistered<IClientStatisticService>())
                        _statistics = _container.Resolve<IClientStatisticService>();

                return _statistics;
            }
        }

        /// <summary>
        /// When true, ExecuteEventAction runs every workflow inline with the overlap guard,
        /// whatever its priority.
        /// </summary>
        public bool UseLegacyEventEngine
        {
            get { return _useLegacyEventEngine; }
            set { _useLegacyEventEngine = value; }
        }

        #endregion

        #region IEventDispatcher Members

        /// <summary>
        /// Keyed by exact runtime type: HandleActionEvent looks up systemEvent.GetType(), so an
        /// action bound to a base class or interface is not called for derived events.
        /// </summary>
        Dictionary<Type, List<Action<object>>> _eventBindings = new Dictionary<Type, List<Action<object>>>();
        /// <summary>
        /// Keyed by each task's own Id and always accessed under _dictLock.
        /// </summary>
        Dictionary<Guid, UpdateGUIContinuousTask> _continuousTasks = new Dictionary<Guid, UpdateGUIContinuousTask>();
        private readonly object _dictLock = new object();
        private readonly object _lock = new object();
        private readonly object _workflowCacheLock = new object();

        // A workflow is only executed once at a time per type of event. Further dispatches of the same workflow for that
        // type of event are skipped until the already running one is finished..
        private readonly String _executingWorkflowLock = "lockString";
        /// <summary>
        /// Legacy-path guard: for each event type, the workflow IDs currently running inline.
        /// ExecuteEventAction adds and removes entries, and RemoveExecutingWorkFlowLock can clear
        /// one from outside.
        /// </summary>
        private Dictionary<Type, HashSet<Guid>> _executingWorkFlows = new Dictionary<Type, HashSet<Guid>>();

        /// <summary>
        /// All four loops observe the same token and block on the same _sleep handle, which is how
        /// StopEventThreads and Dispose wake them early.
        /// </summary>
        public void StartEventThreads()
        {
            CancellationToken token = _tokenSource.Token;

            _secondThread = Task.Factory.StartNew(() => _secondThread_DoWork(token), token);
            _minuteThread = Task.Factory.StartNew(() => _minuteThread_DoWork(token), token);
            _hourThread = Task.Factory.StartNew(() => _hourThread_DoWork(token), token);

            _continuousGUITaskThread = Task.Factory.StartNew(() => _continuousGUITaskThread_DoWork(token), token);
        }

        Task _secondThread, _minuteThread, _hourThread, _continuousGUITaskThread;

        /// <summary>
        /// Setting _sleep wakes loops blocked in WaitOne at once, so they see the cancellation
        /// without waiting out a full minute or hour.
        /// </summary>
        public void StopEventThreads()
        {
            _tokenSource.Cancel();
            _sleep.Set();

            // The condition is true until all four tasks report finished. A loop that was never
            // started counts as finished through NotRunning.
            while (!(NotRunning(_minuteThread) && NotRunning(_hourThread) && 
                NotRunning(_continuousGUITaskThread)) || !NotRunning(_secondThread))
                _sleep.WaitOne(25);
        }

        /// <summary>
        /// Null counts as not running. IsCompleted is also true for cancelled and faulted tasks.
        /// </summary>
        private bool NotRunning(Task task)
        {
            if (task != null)
                return (task.IsCompleted || task.IsCanceled);
            return true;
        }

        /// <summary>
        /// The hour is counted from the end of the previous wait, not aligned to clock hours.
        /// Raising through Task.Run keeps a slow handler from delaying the next tick.
        /// </summary>
        private void _hourThread_DoWork(CancellationToken cancelToken)
        {
            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    int toSleep = 1000 * 60 * 60;
                    _sleep.WaitOne(toSleep);
                    // Rechecked after waking, because StopEventThreads sets _sleep and the wait
                    // then returns before the full interval.
                    if (cancelToken.IsCancellationRequested) return;
                    Task.Run(() => RaiseEvent(new HourEvent { DateAndTime = DateTime.Now }));
                }
                catch (Exception e)
                {
                    _log.UnhandledException(e, "_hourThread_DoWork");
                }
            }
        }

        /// <summary>
        /// Same pattern as the hour loop with a one-second wait. Every tick dispatches on a pool
        /// thread even if the previous tick's handlers are still running.
        /// </summary>
        private void _secondThread_DoWork(CancellationToken cancelToken)
        {
            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    int toSleep = 1000 * 1;
                    _sleep.WaitOne(toSleep);
                    if (cancelToken.IsCancellationRequested) return;
                    Task.Run(() => RaiseEvent(new SecondEvent { DateAndTime = DateTime.Now }));
                }
                catch (Exception e)
                {
                    _log.UnhandledException(e, "_secondThread_DoWork");
                }
            }
        }

        /// <summary>
        /// Same pattern as the hour loop with a one-minute wait.
        /// </summary>
        private void _minuteThread_DoWork(CancellationToken cancelToken)
        {
            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    int toSleep = 1000 * 60;
                    _sleep.WaitOne(toSleep);
                    if (cancelToken.IsCancellationRequested) return;
                    Task.Run(() => RaiseEvent(new MinuteEvent { DateAndTime = DateTime.Now }));
                }
                catch (Exception e)
                {
                    _log.UnhandledException(e, "_minuteThread_DoWork");
                }
            }
        }

        /// <summary>
        /// About every 50 ms, starts each enabled task that is not already calculating. Holding
        /// _dictLock for the pass makes register, unregister, enable and disable calls wait until
        /// it ends.
        /// </summary>
        private void _continuousGUITaskThread_DoWork(CancellationToken cancelToken)
        {
            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    lock (_dictLock)
                    {
                        foreach (var task in _continuousTasks.Values)
                        {
                            // Stops the pass early so shutdown does not start further tasks.
                            if (cancelToken.IsCancellationRequested) 
                                break;
                            if (!task.IsCalculating && task.Enabled)
                            {
                                task.BeginExecute(cancelToken);
                            }
                        }
                    }
                    // Once _sleep has been set this wait returns immediately.
                    _sleep.WaitOne(50);
                }
                catch (Exception e)
                {
                    _log.UnhandledException(e, "_continuousGUITaskThread_DoWork");
                }
            }
        }

        /// <summary>
        /// AddToQueue's tiers assume lowPrioCutoff &lt;= medPrioCutoff &lt;= queueMax. Nothing here
        /// checks that or takes threadSafeLock.
        /// </summary>
        public void SetActionQueueLimits(int lowPrioCutoff = 400, int medPrioCutoff = 500, int queueMax = 800)
        {
            _action_queue_limit = queueMax;
            _action_queue_prio_2_cutoff = medPrioCutoff;
            _action_queue_prio_3_cutoff = lowPrioCutoff;
        }

        /// <summary>
        /// Affects only queued items; actions already running continue. The default 0 removes every
        /// queued item with a non-negative priority.
        /// </summary>
        public void PurgeActionQueue(int fromPriority = 0)
        {
            lock (threadSafeLock)
            {
                _actionQueue.RemoveAll(x => x.Priority >= fromPriority);
            }
        }

        /// <summary>
        /// Removes only waiting items for this ID; a running instance is not stopped.
        /// </summary>
        public void PurgeActionQueue(Guid workflowID)
        {
            lock (threadSafeLock)
            {
                _actionQueue.RemoveAll(x => x.ID == workflowID);
            }
        }

        /// <summary>
        /// Read only when ExecuteAction decides whether to start a worker. Lowering it stops no
        /// running workers, and they keep draining the queue.
        /// </summary>
        public void SetMaxWorkerThreads(int max)
        {
            _max_worker_threads = max;
        }

        /// <summary>
        /// Pushes the queue length and worker count through the dispatcher helper at most once
        /// every 60 seconds. It is called from ExecuteAction while threadSafeLock is held.
        /// </summary>
        void UpdateEventDispatcherStats()
        {
            if (Statistics != null && (DateTime.Now - lastThreadStatsUpdate).TotalSeconds > 60)
            {
                _dispatcherHelper.Invoke(() =>
                {
                    Statistics.SetEventDispatcherQueue(_actionQueue.Count());
                    Statistics.SetEventDispatcherWorkerThreads(_runningWorkers.Count());
                });

                lastThreadStatsUpdate = DateTime.Now;
            }
        }

        public int ActionQueueLength { get { return _actionQueue.Count; } }
        public int NumberOfRunningWorkers { get { return _runningWorkers.Count; } }
        public int MaxWorkerThreads { get { return _max_worker_threads; } }

        /// <summary>
        /// Only called from ExecuteAction, which holds threadSafeLock. With the default limits
        /// 400/500/800, a queue under 400 takes any priority. From 400 to 499 it takes only
        /// priority 0-2 and purges priority 3+. From 500 to 799 it takes only priority 0-1 and
        /// purges 2+. At 800 it adds nothing and purges 2+. A priority 3 item arriving at 450
        /// queued items matches no branch, so it is neither queued nor logged.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void AddToQueue(Action actionToExecute, int priority, Guid id, int timeoutMs)
        {
            if (_actionQueue.Count < _action_queue_prio_3_cutoff)
            {
                //All good..
                if (priority >= 3)
                {
                    //Look for existing..
                    var exact = _actionQueue.FirstOrDefault(x => x.ID == id);
                    // The existing entry keeps its position and original Timestamp, so queue time
                    // is measured from the first enqueue. Only the latest action for this ID runs.
                    if (exact != null)
                    {
                        //Update with the newest registered..
                        exact.Action = actionToExecute;
                    }
                    else
                    {
                        //Make sure it's not currently running..
                        if (_runningActions.Any(x => x.ID == id))
                            return;

                        //Lastly no id match is found for this prio 3.. Add it..
                        _actionQueue.Add(new ActionQueueItem()
                        {
                            Action = actionToExecute,
                            Priority = priority,
                            ID = id,
                            TimeoutMs = timeoutMs,
                            Timestamp = DateTime.Now
                        });
                    }
                }
                else
                {
                    //Just queue it..
                    _actionQueue.Add(new ActionQueueItem()
                    {
                        Action = actionToExecute,
                        Priority = priority,
                        ID = id,
                        TimeoutMs = timeoutMs,
                        Timestamp = DateTime.Now
                    });
                }
            }
            else if (_actionQueue.Count < _action_queue_prio_2_cutoff && priority < 3)
            {
                // RemoveAll with > 2 drops every priority 3+ item. The count is reported in the
                // warning below.
                var removed = _actionQueue.RemoveAll(x => x.Priority > 2);

                _actionQueue.Add(new ActionQueueItem()
                {
                    Action = actionToExecute,
                    Priority = priority,
                    ID = id,
                    TimeoutMs = timeoutMs,
                    Timestamp = DateTime.Now
                });

                LogEventQueueIssue("Queued " + id.ToString() + " (P" + priority.ToString() + "): But there are dark skies on the horizon," +
                    " the queue can't take priority 3 stuff! Removed " + removed.ToString() + " prio >= 3 tasks", LogItemType.Warning);
            }
            else if (_actionQueue.Count < _action_queue_limit && priority < 2)
            {
                // Drops every priority 2+ item before adding this priority 0-1 item.
                var removed = _actionQueue.RemoveAll(x => x.Priority > 1);

                _actionQueue.Add(new ActionQueueItem()
                {
                    Action = actionToExecute,
                    Priority = priority,
                    ID = id,
                    TimeoutMs = timeoutMs,
                    Timestamp = DateTime.Now
                });

                LogEventQueueIssue("Queued " + id.ToString() + " (P" + priority.ToString() + "): But the action queue can't take priority 2 items any longer! " +
                    "Removed " + removed.ToString() + " prio >= 2 tasks", LogItemType.Warning);
            }
            else if (_actionQueue.Count >= _action_queue_limit)
            {
                // The incoming item is not added at any priority. Priority 2+ items are still
                // removed to shrink the queue.
                _actionQueue.RemoveAll(x => x.Priority > 1);

                LogEventQueueIssue("Failed to add " + id.ToString() + " (P" + priority.ToString() + "): The action queue is MAXED OUT! ", LogItemType.ClientError);
            }
        }

        /// <summary>
        /// The running-actions snapshot is appended at most once every 30 seconds.
        /// lastEventQueueStack starts at DateTime.MinValue, so the first call always includes one.
        /// Taking threadSafeLock here also works when AddToQueue already holds it, because Monitor
        /// locks are re-entrant.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void LogEventQueueIssue(string message, LogItemType severity, bool printStack = true)
        {
            string text = message;

            if (printStack && lastEventQueueStack < DateTime.Now && (DateTime.Now - lastEventQueueStack).TotalSeconds > 30)
            {
                lastEventQueueStack = DateTime.Now;

                string stack = "\n- Snapshot of running events stack:\n";

                // Copies the list under the lock so it can be enumerated while workers change the
                // original list.
                List<ActionQueueItem> running;
                lock (threadSafeLock)
                    running = _runningActions.ToList();
                foreach (var a in running)
                {
                    try
                    {
                        // Whole minutes plus the seconds component: an action running for 125
                        // seconds prints as 2m5s.
                        stack = stack + a.ID.ToString() + " (P" + a.Priority.ToString() + "): running for " +
                            Math.Floor((DateTime.Now - a.Timestamp).TotalMinutes).ToString() + "m" +
                            (DateTime.Now - a.Timestamp).Seconds.ToString() + "s (started " + a.Timestamp.ToString() + ")\n";
                    }
                    catch (Exception te)
                    {
                        _log.Error("Failed logging parts of event queue stack", te, "LogEventQueueIssue");
                    }
                }

                text = message + stack;
            }

            _log.Write(severity, text, "EventDispatcher");
        }
        
        /// <summary>
        /// Runs at once on a new worker when fewer than _max_worker_threads are busy; otherwise
        /// queues through AddToQueue. For priority 3+, an action whose ID is already running is
        /// skipped in both paths.
        /// </summary>
        public void ExecuteAction(Action actionToExecute, int priority, Guid id, int timeoutMs)
        {
            lock (threadSafeLock)
            {
                if (_runningWorkers.Count >= _max_worker_threads)
                {
                    AddToQueue(actionToExecute, priority, id, timeoutMs);
                }
                else
                {
                    //First, skip if prio 3 (GUI event) and the same (event) action is already running..
                    if (_runningActions.Count > 0 && priority >= 3 && _runningActions.Any(x => x.ID == id))
                        return;

                    var newAction = new ActionQueueItem()
                    {
                        Action = actionToExecute,
                        Priority = priority,
                        ID = id,
                        TimeoutMs = timeoutMs,
                        Timestamp = DateTime.Now
                    };

                    // The task is created cold and listed in _runningWorkers before Start.
                    // Otherwise a fast action could reach WorkerThread's self-removal before being
                    // listed and leave an entry that counts against the worker limit.
                    Task t = new Task(() => WorkerThread(newAction));

                    _runningWorkers.Add(t);
                    _runningActions.Add(newAction);
                    t.Start();
                }

                UpdateEventDispatcherStats();
            }
        }

        /// <summary>
        /// A worker runs its first action, then repeatedly takes the head of _actionQueue through
        /// ExtractNextAction until the queue is empty. Queued items are therefore served in
        /// insertion order; priority only decides which ones AddToQueue drops.
        /// </summary>
        void WorkerThread(ActionQueueItem initialAction)
        {
            ActionQueueItem currentAction = initialAction;
            while (currentAction != null)
            {
                try
                {
                    //Start from queue entry time, and calc time queued..
                    if (currentAction.Timestamp != DateTime.MinValue)
                    {
                        var queueSecs = (DateTime.Now - currentAction.Timestamp).TotalSeconds;
                        currentAction.Timestamp = DateTime.Now;


                        if (queueSecs > 120)
                        {
                            LogEventQueueIssue("Over a minute queued! " + currentAction.ID.ToString() + " (P" + currentAction.Priority.ToString() +
                                ") queued for " + queueSecs.ToString() + "s", LogItemType.Warning);
                        }
                        else if (queueSecs > 30)
                        {
                            LogEventQueueIssue("Long queue times! " + currentAction.ID.ToString() + " (P" + currentAction.Priority.ToString() +
                                ") queued for " + queueSecs.ToString() + "s before starting execution!", LogItemType.ClientWarning);
                        }
                    }

                    //Reset time - for execution time calc..
                    currentAction.Timestamp = DateTime.Now;

                    // A positive TimeoutMs runs the action on its own pool task and waits at most
                    // that long. The token passed to Task.Run only prevents a start that has not
                    // happened yet, so after a timeout the action may keep running while this
                    // worker moves on. A zero or negative timeout, including the default -1, runs
                    // it inline.
                    if (currentAction.TimeoutMs > 0)
                    {
                        CancellationTokenSource source = new CancellationTokenSource(currentAction.TimeoutMs);
                        CancellationToken token = source.Token;
                        
                        //Note: We can't actually cancel the task if it's an infinite loop or similar..
                        Action action = currentAction.Action;
                        Task t = Task.Run(() =>
                        {
                            try
                            {
                                action.Invoke();
                            }
                            catch (Exception e)
                            {
                                // Exceptions are logged inside the inner task, so t.Wait returns
                                // normally for them instead of throwing AggregateException.
                                _container.Resolve<ILog>().UnhandledException(e, "WorkerThread");
                            }
                        }, token);

                        if (!t.Wait(TimeSpan.FromMilliseconds(currentAction.TimeoutMs)))
                        {
                            _log.Error("Task " + currentAction.ID.ToString() + " timed out after " + currentAction.TimeoutMs.ToString() + " ms", "WorkerThread");
                        }
                    }
                    else
                    {
                        //Just execute without timeout..
                        currentAction.Action.Invoke();
                    }
                }
                catch (Exception e)
                {
                    // Catches exceptions from the inline path and from t.Wait; the loop still
                    // moves on to the next queued action.
                    _log.Error("Exception thrown for task " + currentAction.ID.ToString(), e, "EventDispatcher");
                }

                // With a timeout, this measures only up to the wait's end, so it reaches 180
                // seconds only when TimeoutMs is at least that long.
                if (currentAction.Timestamp != DateTime.MinValue)
                {
                    double execSecs = (DateTime.Now - currentAction.Timestamp).TotalSeconds;
                    if (execSecs > 180)
                    {
                        _log.Warning("Long running task! " + currentAction.ID.ToString() + " finished after " + execSecs.ToString() + "s", "WorkerThread");
                    }
                }

                //Check if more tasks are in the queue..
                currentAction = ExtractNextAction(currentAction);
            }

            //remove self from running workers..
            lock (threadSafeLock)
            {
                // Task.CurrentId here is the Id of the task ExecuteAction created, because this
                // code runs directly in that task's delegate after any inner task has been waited
                // on.
                var self = _runningWorkers.FirstOrDefault(x => x.Id == Task.CurrentId);
                if (self != null)
                {
                    _runningWorkers.Remove(self);
                }
            }
        }

        /// <summary>
        /// Removing the finished action and taking the next one under one lock keeps
        /// _runningActions consistent for ExecuteAction and AddToQueue's duplicate checks. A null
        /// return ends the worker's loop.
        /// </summary>
        ActionQueueItem ExtractNextAction(ActionQueueItem actionToRemoveFromRunning = null)
        {
            lock (threadSafeLock)
            {
                //Remove first from running action list..
                if (actionToRemoveFromRunning != null)
                {
                    _runningActions.Remove(actionToRemoveFromRunning);
                }

                if (_actionQueue.Count > 0)
                {
                    var nextAction = _actionQueue[0];
                    _actionQueue.RemoveAt(0);
                    _runningActions.Add(nextAction);
                    return nextAction;
                }
                else return null;
            }
        }
        
        /// <summary>
        /// The same delegate can be added twice and is then called twice per event. Lists are never
        /// removed from the dictionary, even when they become empty.
        /// </summary>
        public void RegisterBinding(Type type, Action<object> action)
        {
            // _eventBindings is locked, and HandleActionEvent runs a copy of the list, so
            // registering while an event is being dispatched is safe.
            lock (_eventBindings)
            {
            if (_eventBindings.ContainsKey(type))
            {
                _eventBindings[type].Add(action);
                return;
            }

            var bindings = new List<Action<object>>();
            bindings.Add(action);

           _eventBindings.Add(type, bindings);
            }
        }

        /// <summary>
        /// List.Remove drops only the first matching delegate. Unknown types are ignored.
        /// </summary>
        public void UnRegisterBinding(Type type, Action<object> action)
        { 
            lock (_eventBindings)
            if(_eventBindings.ContainsKey(type))
                _eventBindings[type].Remove(action);
        }

        /// <summary>
        /// Passes null for both the calculate function and its parameter.
        /// </summary>
        public Guid RegisterContinuousGuiTask(string name, Action<IContinuousTaskResult> updateGUI, int interval)
        {
            return RegisterContinuousGuiTask(name, null, updateGUI, null, interval);
        }

        /// <summary>
        /// The task's own Id becomes the dictionary key and the handle for the enable, disable and
        /// unregister calls.
        /// </summary>
        public Guid RegisterContinuousGuiTask(string name, Func<object, IContinuousTaskResult> calculate,
                                              Action<IContinuousTaskResult> updateGUI,
                                              object parameter, int interval)
        {
            lock (_dictLock)
            {
                var task = new UpdateGUIContinuousTask(name, calculate, updateGUI, parameter, interval, _dispatcherHelper);

                _continuousTasks.Add(task.Id, task);
                return task.Id;
            }
        }

        /// <summary>
        /// Calling DisableContinuousGuiTask re-enters _dictLock on this thread, which Monitor
        /// allows.
        /// </summary>
        public void UnregisterContinuousGuiTask(Guid id, bool cancelRunningExecution = true)
        {
            lock (_dictLock)
            {
                if (_continuousTasks.ContainsKey(id))
                {
                    DisableContinuousGuiTask(id, cancelRunningExecution);
                    _continuousTasks.Remove(id);
                }
            }
        }

        /// <summary>
        /// Clearing Enabled makes the poll loop skip the task from its next pass on. Unknown IDs
        /// are ignored.
        /// </summary>
        public void DisableContinuousGuiTask(Guid id, bool cancelRunningExecution = false)
        {
            lock (_dictLock)
            {
                if (_continuousTasks.ContainsKey(id))
                {
                    _continuousTasks[id].Enabled = false;
                }
            }
        }

        /// <summary>
        /// Unlike the poll loop, the immediate start does not check IsCalculating first. It uses
        /// the shared token, so cancellation in StopEventThreads or Dispose reaches it too.
        /// </summary>
        public void EnableContinuousGuiTask(Guid id, bool executeWhenEnabled = true)
        {
            lock (_dictLock)
            {
                if (_continuousTasks.ContainsKey(id))
                {
                    _continuousTasks[id].Enabled = true;

                    if (executeWhenEnabled)
                    {
                        //Immediately start the task without waiting for next interval..
                        _continuousTasks[id].BeginExecute(_tokenSource.Token);
                    }
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// HandleEvent runs on the caller's thread. Workflows on the legacy or priority 0 path run
        /// inline, so this call can return only after they finish.
        /// </summary>
        public void RaiseEvent(ISystemEvent systemEvent)
        {
            if(Statistics != null)
                Statistics.EventThrown();

            HandleEvent(systemEvent);   
        }
        
        #endregion

        /// <summary>
        /// Workflows attached to the event item run first, then binding items, then registered
        /// actions. The cache key is the type's FullName, while action bindings use the Type
        /// itself.
        /// </summary>
        private void HandleEvent(ISystemEvent systemEvent)
        {
            var typeName = systemEvent.GetType().FullName;

            HandleSystemEventWorkflows(systemEvent, typeName);
            HandleSystemEventBindings(systemEvent, typeName);

            //Call any action bindings the other modules have registered with us..
            HandleActionEvent(systemEvent);
        }

        /// <summary>
        /// The list is copied under the lock so handlers run outside it and may register or
        /// unregister bindings. Each handler's exception is logged and the remaining handlers still
        /// run.
        /// </summary>
        private void HandleActionEvent(ISystemEvent systemEvent)
        {
            var eventType = systemEvent.GetType();
            List<Action<object>> actions = null;
            lock (_eventBindings)
                if (_eventBindings.ContainsKey(eventType))
                    actions = _eventBindings[eventType].ToList();
            if (actions != null)
            {
                foreach (var action in actions)
                {
                    try
                    {
                        action(systemEvent);
                    }
                    catch (Exception ex)
                    {
                        _container.Resolve<ILog>().UnhandledException(ex, "HandleActionEvent");
                    }
                }
            }
        }

        /// <summary>
        /// Here the binding item itself is the workflow parameter, and its runtime type selects the
        /// workflow property in ExecuteWorkflow. That same type is also the overlap guard key on
        /// the inline path.
        /// </summary>
        private void HandleSystemEventBindings(ISystemEvent systemEvent, string typeName)
        {
            if (_systemEventBindings.HasValue(typeName))
            {
                var eventBindings = _systemEventBindings.GetValue(typeName);
                foreach (var eb in eventBindings)
                {
                    try
                    {
                        //Execute workflow..
                        ExecuteEventAction(() => this.ExecuteWorkflow(eb.Workflow, eb.WorkflowXml, eb.SystemEventBinding, eb.EventBindingType, eb.Name, systemEvent), 
                            eb.EventBindingType, eb.WorkflowID, eb.Priority, eb.TimeoutMs);
                    }
                    catch (Exception ex)
                    {
                        _log.UnhandledException(ex, "HandleSystemEventBindings");
                    }
                }
            }
        }

        /// <summary>
        /// Here the event object is the parameter and its runtime type selects the property and
        /// forms the guard key. Each binding's own priority and timeout decide queued or inline
        /// execution.
        /// </summary>
        private void HandleSystemEventWorkflows(ISystemEvent systemEvent, string typeName)
        {
            if (_systemEventWorkflowCache.HasValue(typeName))
            {
                var bindings = _systemEventWorkflowCache.GetValue(typeName);
                var type = systemEvent.GetType();
                foreach (var eb in bindings)
                {
                    try
                    {
                        //Execute workflow..
                        ExecuteEventAction(() => ExecuteWorkflow(eb.Workflow, eb.WorkflowXml, systemEvent, type, eb.Name, systemEvent), 
                            type, eb.WorkflowID, eb.Priority, eb.TimeoutMs);
                    }
                    catch (Exception ex)
                    {
                        _log.UnhandledException(ex, "HandleSystemEventWorkflows");
                    }
                }
            }
        }

        /// <summary>
        /// Only the first property whose DataType equals type exactly receives the parameter;
        /// without one, the workflow runs with no input properties. An error recorded on the
        /// component during the run is logged afterwards.
        /// </summary>
        private void ExecuteWorkflow(dynamic workflow, string workflowxml, object parameter, Type type, string name, ISystemEvent evt)
        {
            IComponent component = LoadWorkflowComponent(workflow, workflowxml, name);
            var property = component.Properties.FirstOrDefault(p => p.DataType == type);
            if (property != null)
            {
                property.Value = parameter;
                _executor.Execute(component, evt, new IProperty[] { property });
            }
            else
            {
                _executor.Execute(component, evt, new IProperty[] {});
            }

            if (component.UnhandledException != null)
                _log.UnhandledException(component.UnhandledException, "ExecuteWorkflow");
        }

        /// <summary>
        /// For workflow items with a Hash property, one built component per ID is cached, and each
        /// call returns a Clone so concurrent runs do not share state. When the item's hash no
        /// longer matches the cached component's hash after an edit, the component is rebuilt.
        /// Items without Hash are built fresh on every call.
        /// </summary>
        private IComponent LoadWorkflowComponent(dynamic workflow, string workflowXml, string name)
        {
            Guid id = (Guid)workflow.ID;

            if (TypeHelper.PropertyExists(workflow, "Hash"))
            {
                if (_workflowCache.ContainsKey(id))
                {
                    string currentHash = (string)workflow.Hash;
                    // This replacement runs outside _workflowCacheLock, so two threads may
                    // both rebuild the component, and the last write wins.
                    if (currentHash != _workflowCache[id].Hash)
                    {
                        _workflowCache[id] = _componentFactory.CreateComponent(name, workflowXml);
                    }
                }
                else
                {
                    // Double-checked under _workflowCacheLock so concurrent first dispatches of
                    // one workflow build and store only one component.
                    lock (_workflowCacheLock)
                    {
                        if (!_workflowCache.ContainsKey(id))
                        {
                            var component = _componentFactory.CreateComponent(name, workflowXml);
                            // When either hash is empty, the component's hash is computed and
                            // saved to the workflow item, so the comparison above matches on later
                            // calls instead of rebuilding each time.
                            if (string.IsNullOrEmpty((string)workflow.Hash) || string.IsNullOrEmpty(component.Hash))
                            {
                                component.UpdateHash();
                                workflow.Hash = component.Hash;

                                Environment.Model.Save(workflow);
                            }

                            _workflowCache.TryAdd(id, component);
                        }
                    }
                }
                // Reads whichever component is cached now, which may be one another thread just
                // replaced.
                return _workflowCache[id].Clone();
            }
            else
            {
                return _componentFactory.CreateComponent(name, workflowXml);
            }
        }

        /// <summary>
        /// With the current engine and priority above 0, the action is queued by workflow ID and
        /// runs on a worker. Otherwise it runs inline, and a second dispatch of the same workflow
        /// for the same type while one runs is skipped with a warning, not queued. For example, a
        /// priority 0 workflow on SecondEvent that takes 3 seconds misses the ticks raised during
        /// its run.
        /// </summary>
        void ExecuteEventAction(Action action, Type type, Guid id, int priority, int timeoutMs)
        {
            if (!UseLegacyEventEngine && priority > 0)
            {
                this.ExecuteAction(action, priority, id, timeoutMs);
            }
            else
            {
                // The test and claim happen under one lock, so only one dispatcher can take a
                // given type and ID pair.
                bool allowExecution = false;

                lock (_executingWorkflowLock)
                {
                    if (!_executingWorkFlows.ContainsKey(type))
                    {
                        _executingWorkFlows.Add(type, new HashSet<Guid>());
                    }
                    if (!_executingWorkFlows[type].Contains(id))
                    {
                        allowExecution = true;
                        _executingWorkFlows[type].Add(id);
                    }
                }

                if (allowExecution)
                {
                    Library.Utils.ExecutionTimeResult execRes = null;
                    bool success = false;

                    try
                    {
                        // Timing is recorded only when an environment resolves. The caption is
                        // taken from the model item with the workflow's ID, if one exists.
                        if (Environment != null)
                            execRes = Library.Utils.ExecutionTimeResult.StartNew(id.ToString(), Environment.Model.GetItem(id)?.Caption, "Workflow");

                        //Just Execute..
                        action();
                        success = true;
                    }
                    catch (Exception ex)
                    {
                        _log.UnhandledException(ex, "ExecuteEventAction");
                    }
                    finally
                    {
                        // Runs even when the action throws, so the result is recorded and the
                        // guard released. Without the release, every later dispatch of this
                        // workflow for this type would be skipped.
                        if (execRes != null)
                            Environment.ExecutionResults.Add(execRes, success);

                        lock (_executingWorkflowLock)
                        {
                            _executingWorkFlows[type].Remove(id);
                        }
                    }
                }
                else
                {
                    _log.Warning(string.Format("Dispatched workflow with id: [{0}] is already being executed for this event-type: [{1}] and will not be executed until the running instance is finished.", id, type), "ExecuteEventAction");
                }
            }
        }

        /// <summary>
        /// Releases the legacy guard from outside. The next dispatch may then start while an
        /// earlier run of that workflow is still executing.
        /// </summary>
        public void RemoveExecutingWorkFlowLock(Type type, Guid id)
        {
            lock (_executingWorkflowLock)
            {
                if (_executingWorkFlows.ContainsKey(type) && _executingWorkFlows[type].Contains(id))
                {
                    _executingWorkFlows[type].Remove(id);
                }
            }
        }

        /// <summary>
        /// Loader for _systemEventBindings. It keeps binding items whose system event has this type
        /// name, that have a workflow, are for no user or the current user, and are not disabled.
        /// In the Modules/Clients/DisabledUsers filter, an empty list means no restriction. Returns
        /// null instead of an empty list when nothing matches.
        /// </summary>
        private List<EventBinding> GetConnectedSystemEventBindings(string typeName)
        {
            var user = Environment.CurrentUser;

            var bindings =
                from s in Model.GetItems(RSEntityTypes.RSSystemEventWorkflowBinding, true).Cast<dynamic>()
                where s.SystemEvent != null && s.SystemEvent.TypeName == typeName && s.Workflow != null &&
                      (s.User == null || s.User == user) && s.ExecutionDisabled == false
                select s;

            try
            {
                // Only the first binding item is checked for a Modules property. The LINQ query is
                // deferred, so the predicates added here run at the ToList below, outside this
                // try.
                if (TypeHelper.PropertyExists(Model.GetItems(RSEntityTypes.RSSystemEventWorkflowBinding, true)[0], "Modules"))
                {
                    var module = Model.GetItem(Environment.StartupModuleID);
                    var terminal = Environment.Terminal;

                    bindings = bindings.Where(s =>
                                              (s.Modules.Count == 0 || s.Modules.Contains(module)) &&
                                              (s.Clients.Count == 0 || s.Clients.Contains(terminal)) &&
                                              (s.DisabledUsers.Count == 0 ||
                                               (s.DisabledUsers.Count > 0 && !s.DisabledUsers.Contains(user)))
                                          );
                }
            }
            catch (Exception ex)
            {
                Environment.Log.UnhandledException(ex,"GetConnectedSystemEventBindings");
            }

            // Priority and timeout come from the bound workflow item, so they apply per workflow
            // rather than per binding.
            var bindingList = bindings.Select(x => new EventBinding
            {
                Name = x.Name,
                SystemEventBinding = x,
                EventBindingType = x.GetType(),
                Workflow = x.Workflow,
                Priority = x.Workflow.ExecutionPriority,
                TimeoutMs = x.Workflow.ExecutionTimeoutMs,
                WorkflowID = (Guid)x.Workflow.ID,
                WorkflowXml = x.Workflow.Activity.Value
            }).ToList();

            return bindingList.Count > 0 ? bindingList : null;
        }

        /// <summary>
        /// Uses only the first system event item with this type name that has workflow bindings;
        /// other items with the same name are ignored. Each bound workflow item serves as both
        /// Workflow and the source of ID, priority, timeout and activity XML.
        /// </summary>
        private List<EventBinding> GetConnectedWorkflows(string typeName)
        {
            var evt = Model.GetItems(RSEntityTypes.RSSystemEvent, true)
                .Cast<dynamic>()
                .FirstOrDefault(s => s.TypeName == typeName && s.WorkflowBindings.Count > 0);

            if (evt != null)
            {
                var bindings = (IEnumerable<dynamic>)evt.WorkflowBindings;

                return bindings.Select(x => new EventBinding
                {
                    Workflow = x,
                    Name = x.Name,
                    EventBindingType = evt.GetType(),
                    SystemEventBinding = null,
                    Priority = x.ExecutionPriority,
                    TimeoutMs = x.ExecutionTimeoutMs,
                    WorkflowID = x.ID,
                    WorkflowXml = x.Activity.Value
                }).ToList();
            }

            return null;
        }

        /// <summary>
        /// Defaults of priority 0 (the inline path) and timeout -1 (no timeout) apply only where a
        /// loader leaves the fields unset; both loaders set them from the workflow item.
        /// </summary>
        private class EventBinding
        {
            public dynamic SystemEventBinding;
            public dynamic Workflow;
            public int Priority;
            public int TimeoutMs;

            public Guid WorkflowID;
            public string WorkflowXml;
            public string Name;
            public Type EventBindingType;

            public EventBinding()
            {
                Priority = 0;
                TimeoutMs = -1;
            }
        }

        /// <summary>
        /// One instance is moved from _actionQueue to _runningActions by reference. Timestamp first
        /// holds the creation or enqueue time, then the start time set by WorkerThread.
        /// </summary>
        private class ActionQueueItem
        {
            public Action Action;
            public int Priority;
            public Guid ID;
            public DateTime Timestamp;
            public int TimeoutMs = -1;
        }

        public void Dispose()
        {
            // Queued items are purged first so no new actions start while shutdown is under way.
            // The loop threads are cancelled and woken but not waited for.
            PurgeActionQueue();

            _tokenSource.Cancel();
            _sleep.Set();
            // Keys are copied first because UnregisterContinuousGuiTask removes entries from the
            // dictionary being iterated.
            var ids = _continuousTasks.Keys.ToList();
            foreach (var id in ids)
            {
                this.UnregisterContinuousGuiTask(id);
            }
            _tokenSource.Dispose();
            lock (_eventBindings)
                _eventBindings.Clear();
            _messenger.Unregister(this);
        }

        #region Thread Cache Members
        /// <summary>
        /// Keyed by event type FullName; filled by GetConnectedSystemEventBindings.
        /// </summary>
        private ThreadSafeTimeCache<string, List<EventBinding>> _systemEventBindings;
        /// <summary>
        /// Keyed by event type FullName; filled by GetConnectedWorkflows.
        /// </summary>
        private ThreadSafeTimeCache<string, List<EventBinding>> _systemEventWorkflowCache;
        /// <summary>
        /// Holds one built component per workflow ID; callers only receive clones of these.
        /// </summary>
        ConcurrentDictionary<Guid, IComponent> _workflowCache; 

        #endregion

        #region Multi-Threaded EventDispatcher

        /// <summary>
        /// Upper bound on concurrent worker tasks; changed through SetMaxWorkerThreads.
        /// </summary>
        int _max_worker_threads = 6;

        /// <summary>
        /// Used by every loop as an interruptible sleep. Once StopEventThreads or Dispose sets it,
        /// it stays signalled, since nothing here resets it.
        /// </summary>
        ManualResetEvent _sleep = new ManualResetEvent(false);
        
        /// <summary>
        /// Worker tasks currently draining the queue; its count is compared with
        /// _max_worker_threads.
        /// </summary>
        List<Task> _runningWorkers = new List<Task>();
        /// <summary>
        /// Actions currently executing; AddToQueue and ExecuteAction search it by ID to skip
        /// duplicate priority 3+ actions.
        /// </summary>
        List<ActionQueueItem> _runningActions = new List<ActionQueueItem>();
        /// <summary>
        /// Waiting actions, served from index 0.
        /// </summary>
        List<ActionQueueItem> _actionQueue = new List<ActionQueueItem>();
        /// <summary>
        /// Guards the three lists above.
        /// </summary>
        readonly object threadSafeLock = new object();
        
        /// <summary>
        /// Same defaults as SetActionQueueLimits; AddToQueue compares the queue length against
        /// these three tiers.
        /// </summary>
        int _action_queue_prio_3_cutoff = 400;
        int _action_queue_prio_2_cutoff = 500;
        int _action_queue_limit = 800;

        /// <summary>
        /// Starts at construction time, so the first statistics push happens about a minute after
        /// creation.
        /// </summary>
        DateTime lastThreadStatsUpdate = DateTime.Now;

        bool _useLegacyEventEngine = false;
        #endregion


        /// <summary>
        /// Starts at DateTime.MinValue so the first queue warning includes a running-actions
        /// snapshot.
        /// </summary>
        DateTime lastEventQueueStack = DateTime.MinValue;
    }
}
