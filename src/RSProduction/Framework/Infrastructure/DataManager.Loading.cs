/*
 * Drives the startup loading sequence of the data manager. LoadDefinitions fetches the current
 * entity definitions from the store, keys them by ID and rebuilds the type hierarchy tree on the
 * resolved DataModel. DefinitionsLoaded then either starts LoadModel or records the failure and
 * reports it. LoadModel subscribes to the store's loading events and asks the store for the
 * startup module's model. Status text is logged and posted to the messenger through the dispatcher
 * helper.
 */
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure.Threading;
using ALNEVIO.RSProduction.Framework.Infrastructure.Messages;
using Library.DataProxy;
using Library.DataRepositoryShared;
using Unity;
using System;
using System.Linq;
using DataRepositoryShared;
using DataRepositoryShared.Syncronization;
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework.Collections;

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    public partial class DataManager
    {
        /// <summary>
        /// The send is marshalled through _dispatcherHelper; with no messenger set, the message is
        /// dropped without error.
        /// </summary>
        private void SendInformationMessage(string message)
        {
            if (_messenger != null)
            {
                _dispatcherHelper.Invoke(() => _messenger.Send(new InformationMessage
                {
                    Message = message
                }));
            }
        }
        private void SendAndLogInformationMessage(string message)
        {
            // The message is logged first, so the log entry is written even when no messenger is
            // attached.
            _log.Information(message, "SendAndLogInformationMessage");
            SendInformationMessage(message);
        }

        /// <summary>
        /// Gives the parent key for a definition in the type tree. A definition whose BaseTypeID
        /// equals its own ID is a root and is placed under RSDataProxyItem. The three proxy base
        /// types map to their names, and any other base uses its BaseTypeID string, the same form
        /// as the ID.ToString() keys added in LoadDefinitions.
        /// </summary>
        private string GetBaseType(RSMetaEntity definition)
        {
            if (definition.ID == definition.BaseTypeID)
            {
                return RSEntityTypes.RSDataProxyItem.ToString();
            }
            else if (definition.BaseTypeID == RSEntityTypes.RSDataProxyItem)
            {
                return RSEntityTypes.RSDataProxyItem.ToString();
            }
            else if (definition.BaseTypeID == RSEntityTypes.RSViewModelProxyItem)
            {
                return RSEntityTypes.RSViewModelProxyItem.ToString();
            }
            else if (definition.BaseTypeID == RSEntityTypes.RSEventProxyItem)
            {
                return RSEntityTypes.RSEventProxyItem.ToString();
            }
            else
            {
                return definition.BaseTypeID.ToString();
            }
        }

        private void LoadDefinitions(object context)
        {
            SendAndLogInformationMessage("Load definitions started");
            Exception exception = null;
            // Any exception from the download or the tree building is caught rather than thrown,
            // so DefinitionsLoaded is the one continuation for both success and failure.
            try
            {
                // These timestamps cover only the definitions download, not the tree building that
                // follows.
                _environment.Statistics.CurrentItem.LoadDefinitionsStarted = RSDateTime.Now;
                // ToDictionary throws on a duplicate ID, and that exception goes down the error
                // path.
                _entityDefinitions = _store.GetCurrentDefinitions().ToDictionary(i => i.ID);
                _environment.Statistics.CurrentItem.LoadDefinitionsFinished = RSDateTime.Now;
                var dataModel = (DataModel)_container.Resolve<IDataModel>();
                // A new tree is assigned on each run, so entries from an earlier load are not
                // kept.
                dataModel._typeHierarchy = new Tree<string>();
                foreach (RSMetaEntity definition in _entityDefinitions.Values.ToList())
                {
                    dataModel._typeHierarchy.Add(definition.ID.ToString(), GetBaseType(definition));
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            DefinitionsLoaded(exception);
        }

        private void DefinitionsLoaded(Exception ex)
        {
            if (ex == null)
            {
                LoadModel();
            }
            else
            {
                // FrameworkInitialized is set to true even on failure, and the stored message
                // carries the error for anything that reads it.
                _environment.FrameworkInitialized = true;
                _environment.FrameworkInitializedMessage = new FrameworkInitialized
                {
                    Message = "Error while downloading entity definitions.",
                    Error = ex
                };

                _dispatcherHelper.Invoke(() => _messenger?.Send((FrameworkInitialized)_environment.FrameworkInitializedMessage));
                NotifyParentProcess(); // Child-worker process. (We must tell our parent, that we're done initializing)
            }
        }

        [Obsolete]
        private void SaveModelMessageAction(SaveModelMessage message)
        {
            SaveModel();
        }

        [Obsolete]
        private void SaveNewItemMessageAction(SaveNewItemMessage message)
        {
            SaveNewItem(message.Items, message.Callback);
        }

        public int FailedLoadModelAttempts { get; set; }

        /// <summary>
        /// Always throws; the given method name is formatted into the exception message.
        /// </summary>
        private void ThrowNotSupportedException(string methodName)
        {
            throw new NotSupportedException(string.Format("The method: {0} is not supported", methodName));
        }

        private void LoadModel()
        {
            SendAndLogInformationMessage("Downloading data");
            // The handlers are attached before GetCurrentModel is called, so events raised by that
            // request reach them.
            _store.EntityPackageRecievedEvent += _store_EntityPackageRecievedEvent;
            _store.PreInitLoadCompleteEvent += _store_PreInitLoadCompleteEvent;
            _store.PostInitLoadCompleteEvent += _store_PostInitLoadCompleteEvent;
            _store.DataModelResetEvent += _store_DataModelResetEvent;

            PreInitProgress = new Library.DataRepositoryShared.ProgressMessenger(1.0, "Downloading data", _messenger);

            _environment.Statistics.CurrentItem.PreInitStarted = RSDateTime.Now;
            // The model is requested for the configured startup module; further progress arrives
            // through the subscribed store events.
            _store.GetCurrentModel(_environment.StartupModuleID);
        }

        private void _store_DataModelResetEvent(object sender, DataModelResetEventArgs e)
        {
            // This event occours when we have requested a new datamodel. This should normally not happen, but
            // if it does, we simply restart the application.
            if (_environment.FrameworkInitialized)
            {
                _dispatcherHelper.Invoke(() => _messenger.Send(new RestartApplicationMessage()));
            }
        }
    }
}
