/*
 * Collects client runtime statistics into a single ClientStatistic instance that it creates at
 * construction and exposes as CurrentItem. Callers report activity through one method per
 * statistic. Most of these methods increment a counter atomically, the sync and event-dispatcher
 * ones overwrite it with the latest amount, and the web service wait time accumulates. After each
 * update a PropertyChanged is raised by name only when NotifyEnabled is true, which it is not by
 * default. Enable records the session ID and terminal that UpdateEnvironmentVariables later copies
 * onto the item, together with memory use, the current user and a last-update time.
 */
using DataRepositoryShared.Syncronization;
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.Threading;
using ALNEVIO.RSProduction.Framework.UI.Model;
using Unity;
using System.Threading;
using System;

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    public class ClientStatisticService : IClientStatisticService
    {
        /// <summary>
        /// Used only in Enable, to resolve IDataStore for the session ID.
        /// </summary>
        IUnityContainer _container;

        IDataModel _model;
        IEnvironment _environment;

        readonly object _theLock = new object();

        bool _enabled = true;

        /// <summary>
        /// Off by default: counters still change, but no PropertyChanged is raised for them until
        /// this is set.
        /// </summary>
        bool _notifyEnabled = false;

        ClientStatistic _currentItem;

        /// <summary>
        /// Null until Enable runs; UpdateWithEnvironmentVariables copies it as is, so before Enable
        /// the item's SessionID becomes null.
        /// </summary>
        string _sessionID;
        /// <summary>
        /// Stays null until Enable; while it is null, the item's Terminal is left untouched.
        /// </summary>
        IRSProxyItem _terminal;


        /// <summary>
        /// Attaches the AppDomain exception handlers and then casts the environment to the concrete
        /// UI.Model.Environment to register this service as its Statistics. Any other IEnvironment
        /// implementation makes the constructor throw InvalidCastException.
        /// </summary>
        public ClientStatisticService(IUnityContainer container, IDataModel model, IEnvironment environment, IDispatcherHelper dispatcher)
        {
            _container = container;
            _model = model;
            _environment = environment;

            _currentItem = new ClientStatistic(dispatcher);

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;

            ((UI.Model.Environment)_environment).Statistics = this;
        }

        /// <summary>
        /// Runs for every managed exception when it is thrown, whether caught or not. With
        /// NotifyEnabled on, each throw raises a change through the dispatcher.
        /// </summary>
        void CurrentDomain_FirstChanceException(object sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e)
        {
            Interlocked.Increment(ref _currentItem._firstChanceExceptions);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("FirstChanceExceptions");
        }

        /// <summary>
        /// Counted the same way; e.IsTerminating is not consulted, so the count rises whether or
        /// not the runtime will end the process.
        /// </summary>
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Interlocked.Increment(ref _currentItem._unhandledExceptions);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("UnhandledExceptions");
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
        public bool NotifyEnabled
        {
            get { return _notifyEnabled; }
            set { _notifyEnabled = value; }
        }

        /// <summary>
        /// Typed as object; callers read the ClientStatistic through it, as LastUpdate does via
        /// dynamic.
        /// </summary>
        public object CurrentItem
        {
            get { return GetItem(); }
        }

        private object GetItem()
        {
            return _currentItem;
        }

        /// <summary>
        /// Uses dynamic binding to assign the item's properties, whose setters raise
        /// PropertyChanged regardless of NotifyEnabled. Any exception is swallowed, and the
        /// assignments after the failing one are skipped: if the user lookup throws, Terminal and
        /// SessionID keep their previous values.
        /// </summary>
        void UpdateWithEnvironmentVariables(dynamic item)
        {
            try
            {
                item.MemoryUsage = GC.GetTotalMemory(false);
                item.CurrentUser = _model.GetItem(Guid.Empty, _environment.CurrentUserID, false);

                if (_terminal != null)
                    item.Terminal = _terminal;

                item.SessionID = _sessionID;
            }
            catch { }
        }

        /// <summary>
        /// Runs outside the try block of UpdateWithEnvironmentVariables, so LastTimeStamp is
        /// refreshed even when that update stopped part way.
        /// </summary>
        void LastUpdate()
        {
            dynamic item = this.CurrentItem;

            item.LastTimeStamp = RSDateTime.Now;
        }

        public void UpdateEnvironmentVariables()
        {            
            UpdateWithEnvironmentVariables(_currentItem);
            LastUpdate();
        }

        /// <summary>
        /// Increments first, then notifies, so a handler reads the new count. Interlocked keeps
        /// concurrent reports from losing counts: two threads reporting at once raise the count by
        /// exactly 2.
        /// </summary>
        public void EventThrown()
        {
            Interlocked.Increment(ref _currentItem._eventsThrown);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("EventsThrown");
        }

        public void WorkflowExecuted()
        {
            Interlocked.Increment(ref _currentItem._workflowExecutions);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("WorkflowExecutions");
        }

        public void WorkflowExecutionFailed()
        {
            Interlocked.Increment(ref _currentItem._workflowExecutionsFailed);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("WorkflowExecutionsFailed");
        }

        public void ExceptionThrown()
        {
            Interlocked.Increment(ref _currentItem._exceptionsThrown);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("ExceptionsThrown");
        }

        public void PythonScriptExecuted()
        {
            Interlocked.Increment(ref _currentItem._pythonScriptExecutions);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("PythonScriptExecutions");
        }

        public void PythonScriptExecutionFailed()
        {
            Interlocked.Increment(ref _currentItem._pythonScriptExecutionsFailed);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("PythonScriptExecutionsFailed");
        }

        public void ItemCreated()
        {
            Interlocked.Increment(ref _currentItem._createdItems);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("CreatedItems");
        }

        public void ItemSaved()
        {
            Interlocked.Increment(ref _currentItem._savedItems);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("SavedItems");
        }

        public void NewItemSaved()
        {
            Interlocked.Increment(ref _currentItem._savedNewItems);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("SavedNewItems");
        }

        public void ItemDeleted()
        {
            Interlocked.Increment(ref _currentItem._deletedItems);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("DeletedItems");
        }

        /// <summary>
        /// Needs IDataStore registered in the container, or Resolve throws. Call it before
        /// UpdateEnvironmentVariables so that SessionID and Terminal have values to copy.
        /// </summary>
        public void Enable()
        {
            _enabled = true;
            _sessionID = _container.Resolve<IDataStore>().ID.ToString();
            _terminal = _model.GetItem(_environment.TerminalID);
        }

        /// <summary>
        /// Only clears the flag; the session and terminal captured by Enable stay as they were.
        /// </summary>
        public void Disable()
        {
            _enabled = false;
        }

        public void GetCurrentSettingsExecuted()
        {
            Interlocked.Increment(ref _currentItem._getCurrentSettings);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("GetCurrentSettings");
        }

        public void GetDefinitionsFromHubExecuted()
        {
            Interlocked.Increment(ref _currentItem._getDefinitionsFromHub);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("GetDefinitionsFromHub");
        }

        public void GetModelPackageExecuted()
        {
            Interlocked.Increment(ref _currentItem._getModelPackage);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("GetModelPackage");
        }

        public void GetModelSizeExecuted()
        {
            Interlocked.Increment(ref _currentItem._getModelSize);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("GetModelSize");
        }

        public void SendChangeRecievedExecuted()
        {
            Interlocked.Increment(ref _currentItem._sendChangeRecieved);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("SendChangeRecieved");
        }

        public void SendCheckInMessageExecuted()
        {
            Interlocked.Increment(ref _currentItem._sendCheckInMessage);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("SendCheckInMessage");
        }

        public void SendGetServerTimeExecuted()
        {
            Interlocked.Increment(ref _currentItem._sendGetServerTime);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("SendGetServerTime");
        }

        public void SendNewChangesExecuted()
        {
            Interlocked.Increment(ref _currentItem._sendNewChanges);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("SendNewChanges");
        }

        public void SendResetChangesOnClientExecuted()
        {
            Interlocked.Increment(ref _currentItem._sendResetChangesOnClient);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("SendResetChangesOnClient");
        }

        /// <summary>
        /// Overwrites instead of adding: reports of 5 then 3 leave 3.
        /// </summary>
        public void SyncClientChangesRecievedExecuted(long amount)
        {
            Interlocked.Exchange(ref _currentItem._syncClientChangesRecieved, amount);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("SyncClientChangesRecieved");
        }

        public void SyncClientChangesResentExecuted(long amount)
        {
            Interlocked.Exchange(ref _currentItem._syncClientChangesResent, amount);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("SyncClientChangesResent");
        }

        public void SyncClientChangesSentExecuted(long amount)
        {
            Interlocked.Exchange(ref _currentItem._syncClientChangesSent, amount);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("SyncClientChangesSent");
        }

        public void OEEItemCalculated()
        {
            Interlocked.Increment(ref _currentItem._oEEItemCalculated);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("OEEItemCalculated");
        }

        public void WebserviceCallFailed()
        {
            Interlocked.Increment(ref _currentItem._webserviceCallFailed);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("WebserviceCallFailed");
        }

        public void WebserviceTotalCalls()
        {
            Interlocked.Increment(ref _currentItem._webserviceTotalCalls);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("WebserviceTotalCalls");
        }

        /// <summary>
        /// Adds whole milliseconds only, because the cast truncates toward zero: 12.9 adds 12, and
        /// three calls of 0.4 add nothing.
        /// </summary>
        public void WebserviceTotalWaitingTime(double milliseconds)
        {
            Interlocked.Add(ref _currentItem._webserviceTotalWaitingTime, (long)milliseconds);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("WebserviceTotalWaitingTime");
        }

        /// <summary>
        /// The latest queue length replaces the old one, and a change is raised whenever
        /// NotifyEnabled is on, even if the amount is the same.
        /// </summary>
        public void SetEventDispatcherQueue(int amount)
        {
            Interlocked.Exchange(ref _currentItem._eventDispatcherQueue, amount);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("EventDispatcherQueue");
        }

        public void SetEventDispatcherWorkerThreads(int amount)
        {
            Interlocked.Exchange(ref _currentItem._eventDispatcherWorkerThreads, amount);
            if (_notifyEnabled) _currentItem.NotifyPropertyChanged("EventDispatcherWorkerThreads");
        }
    }
}
