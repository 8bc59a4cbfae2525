/*
 * Declares the dispatcher's contract: raising system events, binding actions to event types, a
 * prioritised action queue with a worker limit, and timed GUI tasks that are addressed by the Guid
 * their registration returns.
 */
using System;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.Event
{
    /// <summary>
    /// Raises the system events with their code bindings and workflows, runs the clock ticks,
    /// the worker pool and the continuous GUI tasks.
    /// </summary>
    public interface IEventDispatcher
    {
        bool UseLegacyEventEngine { get; set; }
        int ActionQueueLength { get; }
        int NumberOfRunningWorkers { get; }
        int MaxWorkerThreads { get; }

        void RaiseEvent(ISystemEvent systemEvent);
        void StartEventThreads();
        void StopEventThreads();
        void RegisterBinding(Type type, Action<object> action);
        void UnRegisterBinding(Type type, Action<object> action);
        Guid RegisterContinuousGuiTask(string name, Action<IContinuousTaskResult> updateGUI, int interval);
        Guid RegisterContinuousGuiTask(string name, Func<object, IContinuousTaskResult> calculate, Action<IContinuousTaskResult> updateGUI, object parameter, int interval);
        /// <summary>
        /// The default arguments differ: UnregisterContinuousGuiTask cancels a running execution
        /// unless told not to, while DisableContinuousGuiTask leaves it running unless told to
        /// cancel.
        /// </summary>
        void UnregisterContinuousGuiTask(Guid id, bool cancelRunningExecution = true);
        void DisableContinuousGuiTask(Guid id, bool cancelRunningExecution = false);
        void EnableContinuousGuiTask(Guid id, bool executeWhenEnabled = true);
        void ExecuteAction(Action actionToExecute, int priority, Guid id, int timeoutMs);
        /// <summary>
        /// The default cutoffs are 400 and 500, with a queue maximum of 800.
        /// </summary>
        void SetActionQueueLimits(int lowPrioCutoff = 400, int medPrioCutoff = 500, int queueMax = 800);
        void PurgeActionQueue(int fromPriority = 0);
        void PurgeActionQueue(Guid workflowID);
        void SetMaxWorkerThreads(int max);
        void RemoveExecutingWorkFlowLock(Type type, Guid id);
    }
}
