/*
 * Declares the statistics the client keeps about its own work: calls for workflows, Python
 * scripts, items, hub and sync calls, webservice calls and exceptions, and setters for the event
 * dispatcher's figures. Members without arguments report one occurrence each.
 */
namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    /// <summary>
    /// The statistics of this client: counters, exception counts and start-up timings.
    /// </summary>
    public interface IClientStatisticService
    {
        bool Enabled { get; set; }
        bool NotifyEnabled { get; set; }
        /// <summary>
        /// CurrentItem is dynamic, so any member used on it is bound only at run time.
        /// </summary>
        dynamic CurrentItem { get; }

        void UpdateEnvironmentVariables();
        void Enable();
        void Disable();
        void EventThrown();
        void WorkflowExecuted();
        void WorkflowExecutionFailed();
        void ExceptionThrown();
        void PythonScriptExecuted();
        void PythonScriptExecutionFailed();
        void ItemCreated();
        void ItemSaved();
        void NewItemSaved();
        void ItemDeleted();
        void GetCurrentSettingsExecuted();
        void GetDefinitionsFromHubExecuted();
        void GetModelPackageExecuted();
        void GetModelSizeExecuted();
        void SendChangeRecievedExecuted();
        void SendCheckInMessageExecuted();
        void SendGetServerTimeExecuted();
        void SendNewChangesExecuted();
        void SendResetChangesOnClientExecuted();
        /// <summary>
        /// The three sync members take the number of changes involved as a long instead of counting
        /// one per call.
        /// </summary>
        void SyncClientChangesRecievedExecuted(long amount);
        void SyncClientChangesResentExecuted(long amount);
        void SyncClientChangesSentExecuted(long amount);
        void OEEItemCalculated();
        void WebserviceCallFailed();
        void WebserviceTotalCalls();
        /// <summary>
        /// Takes the waiting time in milliseconds as a double, so fractions of a millisecond can be
        /// passed.
        /// </summary>
        void WebserviceTotalWaitingTime(double milliseconds);
        /// <summary>
        /// These two set a current figure of the event dispatcher as an int rather than add to a
        /// count.
        /// </summary>
        void SetEventDispatcherQueue(int amount);
        void SetEventDispatcherWorkerThreads(int amount);
    }
}
