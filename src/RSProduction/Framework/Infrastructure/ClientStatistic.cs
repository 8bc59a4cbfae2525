/*
 * Holds one client's runtime statistics as a bindable object: counters for events, workflows,
 * scripts, item operations, hub and sync calls and web service traffic, plus start and finish
 * times of the startup phases and a few environment values. Counter fields are internal so that
 * ClientStatisticService can update them atomically by reference with Interlocked and then raise
 * the change itself through NotifyPropertyChanged. The counter property setters store their value
 * without notifying. The other setters raise PropertyChanged, most of them only when the value
 * actually changes. Every notification goes through the IDispatcherHelper passed at construction,
 * and none is raised while that helper or the subscriber list is null.
 */
using System;
using System.ComponentModel;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.Threading;

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    public class ClientStatistic : INotifyPropertyChanged
    {
        /// <summary>
        /// Used only by NotifyPropertyChanged; a null dispatcher silences all notifications without
        /// raising an error.
        /// </summary>
        private IDispatcherHelper _dispatcher;



        /// <summary>
        /// Typed as object; the service assigns the proxy item it looked up from the environment's
        /// terminal ID.
        /// </summary>
        private object _terminal;
        private string _sessionID;

        private DateTime _timeStamp;
        private DateTime _lastTimeStamp;

        /// <summary>
        /// Internal rather than private so the service can pass these fields by ref to
        /// Interlocked.Increment; a write that bypasses the property raises no event on its own.
        /// </summary>
        internal long _eventsThrown;
        internal long _workflowExecutions;
        internal long _workflowExecutionsFailed;

        internal long _exceptionsThrown;


        /// <summary>
        /// Changed only through Interlocked by the service's AppDomain exception handlers; the
        /// matching public properties have no setter.
        /// </summary>
        internal long _unhandledExceptions = 0;
        internal long _firstChanceExceptions = 0;

        internal long _pythonScriptExecutions, _pythonScriptExecutionsFailed;

        internal long _createdItems, _savedItems, _savedNewItems, _deletedItems;


        /// <summary>
        /// Plain call counters, one per hub request type, each bumped by its own per-call method on
        /// the service.
        /// </summary>
        internal long _getCurrentSettings;
        internal long _getDefinitionsFromHub;
        internal long _getModelPackage;
        internal long _getModelSize;

        internal long _sendChangeRecieved;
        internal long _sendCheckInMessage;
        internal long _sendGetServerTime;
        internal long _sendNewChanges;
        internal long _sendResetChangesOnClient;

        /// <summary>
        /// Unlike the other counters, these three hold the latest amount reported by the sync code,
        /// replaced with Interlocked.Exchange rather than incremented.
        /// </summary>
        internal long _syncClientChangesRecieved;
        internal long _syncClientChangesResent;
        internal long _syncClientChangesSent;

        internal long _oEEItemCalculated;

        internal long _webserviceCallFailed;
        internal long _webserviceTotalCalls;
        /// <summary>
        /// Running total of reported waits in whole milliseconds.
        /// </summary>
        internal long _webserviceTotalWaitingTime;

        /// <summary>
        /// Filled by the service from GC.GetTotalMemory(false), the bytes currently thought
        /// allocated, without forcing a collection.
        /// </summary>
        private long _memoryUsage = 0;

        /// <summary>
        /// Starts as a boxed 0 rather than null, so CurrentUser reads as a non-null object before
        /// the first user lookup.
        /// </summary>
        private object _currentUser = 0;

        /// <summary>
        /// The login times are the only timestamps here with public setters; the startup phase
        /// pairs below have internal setters.
        /// </summary>
        private DateTime _loginStarted;
        private DateTime _loginFinished;

        private DateTime _preInitStarted;
        private DateTime _preInitFinished;

        private DateTime _postInitStarted;
        private DateTime _postInitFinished;

        private DateTime _loadDefinitionsStarted;
        private DateTime _loadDefinitionsFinished;

        private DateTime _buildTypeCacheStarted;
        private DateTime _buildTypeCacheFinished;

        private DateTime _initProxyInstancesStarted;
        private DateTime _initProxyInstancesFinished;

        private int _preInitPackageCount;
        internal int _postInitPackageCount;

        /// <summary>
        /// Internal so the service can set them with Interlocked.Exchange and then raise the change
        /// by name itself.
        /// </summary>
        internal int _eventDispatcherWorkerThreads = 0;
        internal int _eventDispatcherQueue = 0;


        /// <summary>
        /// The dispatcher may be null; values are still stored, but PropertyChanged is never
        /// raised.
        /// </summary>
        public ClientStatistic(IDispatcherHelper dispatcher)
        {
            _dispatcher = dispatcher;
        }

        /// <summary>
        /// Terminal, SessionID, TimeStamp and LastTimeStamp notify on every assignment, even when
        /// the value is unchanged.
        /// </summary>
        public object Terminal
        {
            get { return _terminal; }
            internal set
            {
                _terminal = value;
                NotifyPropertyChanged("Terminal");
            }
        }

        public string SessionID
        {
            get { return _sessionID; }
            internal set
            {
                _sessionID = value;
                NotifyPropertyChanged("SessionID");
            }
        }

        public DateTime TimeStamp
        {
            get { return _timeStamp; }
            internal set
            {
                _timeStamp = value;
                NotifyPropertyChanged("TimeStamp");
            }
        }


        /// <summary>
        /// Refreshed by the service's LastUpdate each time UpdateEnvironmentVariables runs.
        /// </summary>
        public DateTime LastTimeStamp
        {
            get { return _lastTimeStamp; }
            internal set
            {
                _lastTimeStamp = value;
                NotifyPropertyChanged("LastTimeStamp");
            }
        }

        /// <summary>
        /// The setter writes the field without notifying. Counters are announced by the service
        /// calling NotifyPropertyChanged with this property's name, so renaming a property means
        /// changing those strings with it.
        /// </summary>
        public long EventsThrown
        {
            get { return _eventsThrown; }
            internal set { _eventsThrown = value; }
        }

        public long WorkflowExecutions
        {
            get { return _workflowExecutions; }
            internal set { _workflowExecutions = value; }
        }

        public long WorkflowExecutionsFailed
        {
            get { return _workflowExecutionsFailed; }
            internal set { _workflowExecutionsFailed = value; }
        }

        public long ExceptionsThrown
        {
            get { return _exceptionsThrown; }
            internal set { _exceptionsThrown = value; }
        }


        public long PythonScriptExecutions
        {
            get { return _pythonScriptExecutions; }
            internal set { _pythonScriptExecutions = value; }
        }

        public long PythonScriptExecutionsFailed
        {
            get { return _pythonScriptExecutionsFailed; }
            internal set { _pythonScriptExecutionsFailed = value; }
        }

        public long CreatedItems { get { return _createdItems; } internal set { _createdItems = value; } }
        public long SavedItems { get { return _savedItems; } internal set { _savedItems = value; } }
        public long SavedNewItems { get { return _savedNewItems; } internal set { _savedNewItems = value; } }
        public long DeletedItems { get { return _deletedItems; } internal set { _deletedItems = value; } }


        public long GetCurrentSettings { get { return _getCurrentSettings; } internal set { _getCurrentSettings = value; } }
        public long GetDefinitionsFromHub { get { return _getDefinitionsFromHub; } internal set { _getDefinitionsFromHub = value; } }
        public long GetModelPackage { get { return _getModelPackage; } internal set { _getModelPackage = value; } }
        public long GetModelSize { get { return _getModelSize; } internal set { _getModelSize = value; } }

        public long SendChangeRecieved { get { return _sendChangeRecieved; } internal set { _sendChangeRecieved = value; } }
        public long SendCheckInMessage { get { return _sendCheckInMessage; } internal set { _sendCheckInMessage = value; } }
        public long SendGetServerTime { get { return _sendGetServerTime; } internal set { _sendGetServerTime = value; } }
        public long SendNewChanges { get { return _sendNewChanges; } internal set { _sendNewChanges = value; } }
        public long SendResetChangesOnClient { get { return _sendResetChangesOnClient; } internal set { _sendResetChangesOnClient = value; } }

        public long SyncClientChangesRecieved { get { return _syncClientChangesRecieved; } internal set { _syncClientChangesRecieved = value; } }
        public long SyncClientChangesResent { get { return _syncClientChangesResent; } internal set { _syncClientChangesResent = value; } }
        public long SyncClientChangesSent { get { return _syncClientChangesSent; } internal set { _syncClientChangesSent = value; } }

        public long OEEItemCalculated { get { return _oEEItemCalculated; } internal set { _oEEItemCalculated = value; } }

        public long WebserviceCallFailed { get { return _webserviceCallFailed; } internal set { _webserviceCallFailed = value; } }
        public long WebserviceTotalCalls { get { return _webserviceTotalCalls; } internal set { _webserviceTotalCalls = value; } }
        public long WebserviceTotalWaitingTime { get { return _webserviceTotalWaitingTime; } internal set { _webserviceTotalWaitingTime = value; } }

        /// <summary>
        /// Copies the event delegate to a local first, so a subscriber removed between the null
        /// check and the call cannot cause a null invocation. The event itself is raised inside the
        /// dispatcher's Invoke, so handlers run wherever that helper places them. propName must
        /// match a public property name exactly for bindings to refresh.
        /// </summary>
        internal void NotifyPropertyChanged(string propName) { var handler = PropertyChanged; if (handler != null && _dispatcher != null) { _dispatcher.Invoke(() => handler(this, new PropertyChangedEventArgs(propName))); } }

        /// <summary>
        /// These have no setter; only the service's AppDomain handlers change them, through the
        /// internal fields.
        /// </summary>
        public long UnhandledExceptions => _unhandledExceptions;
        public long FirstChanceExceptions => _firstChanceExceptions;
       
        
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when the value differs, so repeated refreshes with the same
        /// byte count stay quiet.
        /// </summary>
        public long MemoryUsage
        {
            get { return _memoryUsage; }
            internal set
            {
                if (_memoryUsage != value)
                {
                    _memoryUsage = value;
                    NotifyPropertyChanged("MemoryUsage");
                }
            }
        }

        public object CurrentUser
        {
            get { return _currentUser; }
            internal set
            {
                // != on object compares references, so a fresh lookup result raises a change even
                // if it stands for the same user; an identical reference does not.
                if (_currentUser != value)
                {
                    _currentUser = value;
                    NotifyPropertyChanged("CurrentUser");
                }
            }
        }


        /// <summary>
        /// Public setter, unlike the phase timestamps below; it notifies only when the time
        /// differs.
        /// </summary>
        public DateTime LoginStarted
        {
            get { return _loginStarted; }
            set
            {
                if (_loginStarted != value)
                {
                    _loginStarted = value;
                    NotifyPropertyChanged("LoginStarted");
                }
            }
        }

        public DateTime LoginFinished
        {
            get { return _loginFinished; }
            set
            {
                if (_loginFinished != value)
                {
                    _loginFinished = value;
                    NotifyPropertyChanged("LoginFinished");
                }
            }

        }

        /// <summary>
        /// Each Started and Finished pair brackets one startup phase. Unset values stay at
        /// default(DateTime), since these fields are never initialized here. Only a differing value
        /// triggers a notification.
        /// </summary>
        public DateTime PreInitStarted
        {
            get { return _preInitStarted; }
            internal set
            {
                if (_preInitStarted != value) { _preInitStarted = value; NotifyPropertyChanged("PreInitStarted"); }
            }
        }

        public DateTime PreInitFinished
        {
            get { return _preInitFinished; }
            internal set
            {
                if (_preInitFinished != value) { _preInitFinished = value; NotifyPropertyChanged("PreInitFinished"); }
            }
        }

        public DateTime PostInitStarted
        {
            get { return _postInitStarted; }
            internal set
            {
                if (_postInitStarted != value) { _postInitStarted = value; NotifyPropertyChanged("PostInitStarted"); }
            }
        }

        public DateTime PostInitFinished
        {
            get { return _postInitFinished; }
            internal set
            {
                if (_postInitFinished != value) { _postInitFinished = value; NotifyPropertyChanged("PostInitFinished"); }
            }
        }

        public DateTime LoadDefinitionsStarted
        {
            get { return _loadDefinitionsStarted; }
            internal set
            {
                if (_loadDefinitionsStarted != value) { _loadDefinitionsStarted = value; NotifyPropertyChanged("LoadDefinitionsStarted"); }
            }
        }

        public DateTime LoadDefinitionsFinished
        {
            get { return _loadDefinitionsFinished; }
            internal set
            {
                if (_loadDefinitionsFinished != value) { _loadDefinitionsFinished = value; NotifyPropertyChanged("LoadDefinitionsFinished"); }
            }
        }

        public DateTime BuildTypeCacheStarted
        {
            get { return _buildTypeCacheStarted; }
            internal set
            {
                if (_buildTypeCacheStarted != value) { _buildTypeCacheStarted = value; NotifyPropertyChanged("BuildTypeCacheStarted"); }
            }
        }

        public DateTime BuildTypeCacheFinished
        {
            get { return _buildTypeCacheFinished; }
            internal set
            {
                if (_buildTypeCacheFinished != value) { _buildTypeCacheFinished = value; NotifyPropertyChanged("BuildTypeCacheFinished"); }
            }
        }

        public DateTime InitProxyInstancesStarted
        {
            get { return _initProxyInstancesStarted; }
            internal set
            {
                if (_initProxyInstancesStarted != value) { _initProxyInstancesStarted = value; NotifyPropertyChanged("InitProxyInstancesStarted"); }
            }
        }

        public DateTime InitProxyInstancesFinished
        {
            get { return _initProxyInstancesFinished; }
            internal set
            {
                if (_initProxyInstancesFinished != value) { _initProxyInstancesFinished = value; NotifyPropertyChanged("InitProxyInstancesFinished"); }
            }
        }

        public int PreInitPackageCount
        {
            get { return _preInitPackageCount; }
            internal set
            {
                if (_preInitPackageCount != value) { _preInitPackageCount = value; NotifyPropertyChanged("PreInitPackageCount"); }
            }
        }

        public int PostInitPackageCount
        {
            get { return _postInitPackageCount; }
            internal set
            {
                if (_postInitPackageCount != value) { _postInitPackageCount = value; NotifyPropertyChanged("PostInitPackageCount"); }
            }
        }

        /// <summary>
        /// The service writes this field directly with Interlocked.Exchange, so this setter's
        /// equality check applies only to assignments made through the property.
        /// </summary>
        public int EventDispatcherWorkerThreads
        {
            get { return _eventDispatcherWorkerThreads; }
            internal set
            {
                if (_eventDispatcherWorkerThreads != value) { _eventDispatcherWorkerThreads = value; NotifyPropertyChanged("EventDispatcherWorkerThreads"); }
            }
        }

        public int EventDispatcherQueue
        {
            get { return _eventDispatcherQueue; }
            internal set
            {
                if (_eventDispatcherQueue != value) { _eventDispatcherQueue = value; NotifyPropertyChanged("EventDispatcherQueue"); }
            }
        }
    }
}
