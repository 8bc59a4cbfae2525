/*
 * Applies data changes coming from other clients to the local model in the background. The store's
 * change handler queues each foreign change in PendingChanges. The loop started by the constructor
 * takes them in batches by ChangeDate: first changes that carry a whole entity (create or
 * disable), then field changes, each applied through MergeChange. A change for an instance not yet
 * in the model waits in ChangesOnHold until that entity arrives. A reference to an entity not yet
 * loaded is recorded in LostReferenceList and resolved when that entity is merged. When a change
 * is dropped, a main hub still reports it as saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Unity;
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework.Data;
using DataRepositoryShared;
using DataRepositoryShared.Syncronization;
using DataRepositoryShared.Data;
using Library;
using Library.DataProxy.Helpers;
using Library.DataRepositoryShared;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Scripting;
using ALNEVIO.RSProduction.Utils;
using ALNEVIO.RSProduction.Framework.Infrastructure.Threading;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.Messages;
using ALNEVIO.RSProduction.Framework.Workflow.ComponentModel;
using ALNEVIO.RSProduction.Framework.UI.Model;

using ALNEVIO.RSProduction.Framework.Infrastructure.Event;


namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    public partial class DataManager
    {
        /// <summary>
        /// Running totals for the periodic status log in MergeChange. They are incremented with
        /// Interlocked, and the log line reads them directly.
        /// </summary>
        private long _receivedTotal = 0;
        private long _receivedChange = 0;
        private long _receivedNewItem = 0;
        private long _receivedRemoveItem = 0;

        /// <summary>
        /// Milliseconds the merge loop waits between passes.
        /// </summary>
        public int MergeChangeSleeptime { get; set; } = 500;
        /// <summary>
        /// Largest number of pending changes one merge pass takes, oldest ChangeDate first;
        /// anything beyond this waits for later passes.
        /// </summary>
        public int MergeChangeAmount { get; set; } = 10000;
        /// <summary>
        /// Queue of changes from other clients; filled by the store change handler and by requeued
        /// on-hold changes, and drained by MergeChangeWorkingMethod.
        /// </summary>
        private ThreadsafeChangeBaseList PendingChanges = new ThreadsafeChangeBaseList();
        /// <summary>
        /// Keyed by the ID of the referenced (destination) entity, not the source. Each entry lists
        /// the items and fields that must be pointed at that entity once it is merged.
        /// </summary>
        private Dictionary<Guid, List<LostReference>> LostReferenceList = new Dictionary<Guid, List<LostReference>>();
        private ManualResetEvent mergeChangeWait = new ManualResetEvent(false);
        /// <summary>
        /// Count of completed merge passes; drives the hourly cleanup of ChangesOnHold every 1000
        /// passes.
        /// </summary>
        private int _numberOfExecutions = 0;
        /// <summary>
        /// Field changes whose target instance is not in the model yet, keyed by EntityInstanceID
        /// and kept in arrival order per instance.
        /// </summary>
        public ThreadsafeGenericGuidDictionary<List<ChangeBase>> ChangesOnHold = new ThreadsafeGenericGuidDictionary<List<ChangeBase>>();


        /// <summary>
        /// Stores the injected services and starts the merge loop as a long-running task. Every
        /// field the loop reads, such as _environment, _model and _store, is assigned before the
        /// StartNew call. Initialize then only queues LoadDefinitions on the thread pool, so
        /// loading definitions and merging run concurrently from the start.
        /// </summary>
        public DataManager(IUnityContainer container, IDataStore store, IEnvironment environment, IComponentFactory factory, ILog log, ALNEVIO.RSProduction.Framework.Infrastructure.Event.IEventDispatcher eventDispatcher,
               ALNEVIO.RSProduction.Framework.Data.Model.IDataModel model, IRSItemDataProxy typeBuilder, IPythonHost python, IMessenger messenger, IDispatcherHelper dispatcherHelper, ISerializeHelper serializeHelper)
        {
            _container = container;
            _store = store;
            _environment = environment;
            _log = log;
            _factory = factory;
            _eventDispatcher = eventDispatcher;
            _model = model;
            _typeBuilder = typeBuilder;
            _python = python;
            _messenger = messenger;
            _dispatcherHelper = dispatcherHelper;
            _serializeHelper = serializeHelper;
            _statistics = _container.Resolve<IClientStatisticService>();
            _threadWorker = new ThreadWorker(dispatcherHelper, log, 10000, 50);

            _changeMerger = Task.Factory.StartNew(() => MergeChangeWorkingMethod());

            FailedLoadModelAttempts = 1;

            Initialize();
        }


        /// <summary>
        /// Saves an RSStopItem through Save.
        /// </summary>
        private void SaveModel()
        {
            this.Save(new RSStopItem());


        }

        [Obsolete]
        private void SaveNewItem(IEnumerable<IRSProxyItem> items, Action<IEnumerable<IRSProxyItem>, Exception> callback)
        {
            this.Save(items);
        }


        /// <summary>
        /// Builds an RSAddress from the item's ID and EntityTypeID.
        /// </summary>
        private RSAddress CreateAddress(IRSProxyItem item)
        {
            return new RSAddress() { ID = item.ID, EntityType = item.EntityTypeID };
        }

        #region Private Methods


        #region Init and Loading
        private void Initialize()
        {
            ThreadPool.QueueUserWorkItem(LoadDefinitions);
        }
        #endregion

        private void _store_ChangeRecievedEvent(object sender, ChangeRecievedEventArgs e)
        {
            // Changes whose SourceClientID equals this store's ID are dropped, so only changes
            // made by other clients reach the merge loop.
            if (e.Change.SourceClientID != _store.ID) PendingChanges.AddItem(e.Change);
        }

        /// <summary>
        /// Applies one change to the model and returns nothing. Which path it takes depends on
        /// NewEntity: a non-null, enabled NewEntity creates an item, a disabled NewEntity removes
        /// one, and a null NewEntity is a field change passed to _model.MergeChange. Exceptions are
        /// not caught here, so the caller decides whether the change stays queued.
        /// </summary>
        private void MergeChange(ChangeBase change)
        {
            Interlocked.Increment(ref _receivedTotal);

            // Logs a status line when the total reaches a multiple of 1000, e.g. on the 1000th,
            // 2000th, … change.
            if(_receivedTotal % 1000 == 0)
            {
                _log.Debug($"Recieved changes status message: Total: {_receivedTotal}, Change: {_receivedChange}, New: {_receivedNewItem}, Removed: {_receivedRemoveItem}", "MergeChange");
            }

            if (change.NewEntity != null && !change.NewEntity.Disabled)
            {
                Interlocked.Increment(ref _receivedNewItem);
                var rsEntity = change.NewEntity;

                // Creates the item only if no item with this ID exists; the lookup passes
                // Guid.Empty as the type ID.
                if (_model.GetItem(Guid.Empty, rsEntity.Id) == null)
                {
                    var proxy = _typeBuilder.CreateInstance(rsEntity);

                    if (proxy != null)
                    {
                        // The entity type must already be in _entityDefinitions. If it is missing,
                        // the indexer throws, and the caller keeps the change for a later pass.
                        InitializeProxyInstance(proxy, _entityDefinitions[rsEntity.EntityTypeId], rsEntity, _serializeHelper, _dispatcherHelper);

                        // Order matters. CheckReferences records references this new item points
                        // to that are not yet resolved. After the item is in the model,
                        // SyncPendingReferences fills references other items were waiting to point
                        // at this one.
                        CheckReferences(proxy, change.NewEntity);

                        UpdateReferences(proxy, false);

                        _model.MergeNewItem(proxy);
                        SyncPendingReferences(proxy);
                    }

                    //Log MergeChangeSuccess to DataEvents
                    _store.ChangeMergedInModel(change.Id);

                }
                else
                {
                    // The item already exists. Only a main hub reports the change as saved;
                    // ChangeMergedInModel is not called on this path.
                    if (_store.IsMainHub)
                    {
                        _store.ReportSavedChanges(new List<Guid>() { change.Id });
                    }
                    _log.Warning("ChangeRecievedEvent: Trying to add a new item which is already in the model! InstanceID= " + change.NewEntity.Id.ToString() + " entityTypeID= " + change.NewEntity.EntityTypeId.ToString(), "MergeChange");
                }
            }
            else if (change.NewEntity != null && change.NewEntity.Disabled)
            {
                Interlocked.Increment(ref _receivedRemoveItem);
                // A disabled NewEntity means removal. The item is looked up by type ID and
                // instance ID, flagged Disabled, and removed through
                // _dispatcherHelper.InvokeSynchronized.
                var existing = _model.GetItem(change.NewEntity.EntityTypeId, change.NewEntity.Id) as IRSProxyItem;

                if (existing != null)
                {
                    existing.Disabled = true;

                    _dispatcherHelper.InvokeSynchronized(() => _model.RemoveItemFromModel(existing));

                    //Log MergeChangeSuccess to DataEvents
                    _store.ChangeMergedInModel(change.Id);

                }
                else
                {
                    if (_store.IsMainHub)
                    {
                        _store.ReportSavedChanges(new List<Guid>() { change.Id });
                    }
                    _log.Warning("ChangeRecievedEvent: Trying to remove an item which is not present in the model! InstanceID= " + change.NewEntity.Id.ToString() + " entityTypeID= " + change.NewEntity.EntityTypeId.ToString(), "MergeChange");
                }
            }
            else
            {
                Interlocked.Increment(ref _receivedChange);
                // A false result here means the model did not apply the change. Below, it is
                // either dropped for an item the store lists as deleted or parked in
                // ChangesOnHold.
                bool isMergeDone=_model.MergeChange(change);

                if (isMergeDone)
                {
                    //Log MergeChangeSuccess to DataEvents
                    _store.ChangeMergedInModel(change.Id);
                }
                else
                {
                    if (_store.DeletedItems.ContainsKey(change.EntityInstanceID))
                    {
                        //Dont report deleted items concurrent
                        if (_store.IsMainHub)
                        {
                            _store.ReportSavedChanges(new List<Guid>() { change.Id });
                        }
                        return;
                    }

                    AddChangeToOnholdCollection(change);

                }
            }
        }

        /// <summary>
        /// Sets a unresolved reference on the passed in item
        /// This mehtod is needed since the current model may contain a many to many reference
        /// where the destiantion item does not exists in order to set the refference
        /// but will do so when the destination item is merged into the model
        /// </summary>
        private void SyncPendingReferences(IRSProxyItem proxy)
        {
            // Any exception is logged and swallowed. If it occurs inside the loop, the Remove
            // below is skipped and the entry for this ID stays in LostReferenceList.
            try
            {
                if (LostReferenceList.ContainsKey(proxy.ID))
                {
                    foreach (var lostRef in LostReferenceList[proxy.ID])
                    {
                        // For a many-reference field, the collection property is found by the
                        // field caption with illegal characters removed, and the new item is added
                        // through InternalAdd. A single reference is set through UpdateReference
                        // in ReCreate mode.
                        if (lostRef.FieldDefinition.ManyReference)
                        {
                            var refList = TypeHelper.GetProperty<RSReferenceCollectionBase>(lostRef.SourceEntity, TypeHelper.RemoveIllegalChars(lostRef.FieldDefinition.Caption));
                            if (refList != null)
                            {
                                refList.InternalAdd(proxy);
                            }
                        }
                        else
                            lostRef.SourceEntity.UpdateReference(lostRef.FieldDefinition, proxy, ReferenceChangeMode.ReCreate);
                    }
                    // All waiters for this ID have been served, so the entry is dropped and the
                    // same references are not set twice.
                    LostReferenceList.Remove(proxy.ID);
                }
            }
            catch (Exception e)
            {
                _log.Error(string.Format("Unable to set pending reference on item: {0}", proxy.ID), e, "SyncPendingReferences");
            }
        }

        
        /// <summary>
        /// Scans the non-calculated reference columns of a freshly built proxy. For each referenced
        /// GUID in the entity's field data that the proxy does not yet resolve, it adds a
        /// LostReference under that GUID. Example: a many-reference field lists A and B, but the
        /// collection contains only A. Then one entry is added under key B.
        /// </summary>
        private void CheckReferences(IRSProxyItem proxy, RSEntity rSEntity)
        {
            try
            {
                var referenceColumns = proxy.MetaEntity.Columns.Where(x => x.Value.IsReference && !x.Value.IsCalculated).ToList();
                foreach (var refProp in referenceColumns)
                {
                    var field = rSEntity.FieldData.Values.FirstOrDefault(x => x.FieldDefinitionId == refProp.Key);
                    var refPropValue = TypeHelper.GetProperty(proxy, TypeHelper.RemoveIllegalChars(refProp.Value.Caption));
                    if (field != null)
                    {
                        // The field's DataValue is treated as a List<Guid> of referenced entity
                        // IDs; a different type throws, and the error is logged below.
                        foreach (var reference in (List<Guid>)field.DataValue)
                        {
                            var isMissing = false;
                            if (refProp.Value.ManyReference)
                            {
                                if (refPropValue == null || !(refPropValue is RSReferenceCollectionBase) || ((RSReferenceCollectionBase)refPropValue).FirstOrDefault(x => x.ID == reference) == null)
                                {
                                    isMissing = true;
                                }
                            }
                            else
                            {
                                // A single reference counts as missing only when the property is
                                // null. Once it holds any value, none of the listed GUIDs is
                                // recorded.
                                if (refPropValue == null)
                                {
                                    isMissing = true;
                                }
                            }
                            if (isMissing)
                            {
                                var lostRef = new LostReference();
                                lostRef.SourceEntity = proxy;
                                lostRef.FieldDefinition = refProp.Value;
                                lostRef.DestinationEntityID = reference;

                                if (LostReferenceList.ContainsKey(reference))
                                    LostReferenceList[reference].Add(lostRef);
                                else
                                    LostReferenceList.Add(reference, new List<LostReference>() { lostRef });
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error($"Error while checking references on item {proxy.Caption} with id: {proxy.ID} of type: {proxy.EntityTypeID}", e, "CheckReferences");
            }
        }

        /// <summary>
        /// Method wich is started as a seperate thread at application startup, and runs in the background handling asynchronus updates to the Model (Merging)
        /// </summary>
        private void MergeChangeWorkingMethod()
        {
            // Runs until the environment reports shutdown. Each pass works on a snapshot of
            // PendingChanges, so changes added during a pass, including requeued on-hold ones, are
            // handled on a later pass.
            while (!_environment.ShuttingDown)
            {
                try
                {

                    // Example: with 25,000 pending changes and the default amount of 10000, the
                    // 10000 oldest by ChangeDate are handled now and the rest on later passes.
                    var changes = PendingChanges.GetList().OrderBy(x => x.ChangeDate).Take(MergeChangeAmount).ToList(); //Only take a certain amount of records
                                                                                                                        //Handle changes in two waves. First make sure new items are created before updating them
                    foreach (var change in changes.Where(x => x.NewEntity != null).ToList())
                    {
                        try
                        {

                            // If MergeChange throws, RemoveItem is skipped and the empty catch
                            // swallows the error, so the change stays pending and is retried on
                            // the next pass.
                            MergeChange(change);
                            PendingChanges.RemoveItem(change);
                            //Handle changes on hold for new entities 
                            if (change.NewEntity.Disabled == false && ChangesOnHold.ContainsKey(change.EntityInstanceID))
                            {
                                //Add back to queue to be merged in
                                PendingChanges.AddItems(ChangesOnHold.GetItem(change.EntityInstanceID));
                                // The entity now exists, so the field changes held for it go back
                                // into PendingChanges and are merged on a later pass.
                                ChangesOnHold.RemoveItem(change.EntityInstanceID);
                            }
                            else if (change.NewEntity.Disabled && ChangesOnHold.ContainsKey(change.EntityInstanceID))
                            {
                                // The entity was disabled, so its held changes can never apply.
                                // They are discarded, and a main hub reports their IDs as saved.
                                if (_store.IsMainHub)
                                {
                                    var list = ChangesOnHold.GetItem(change.EntityInstanceID);
                                    _store.ReportSavedChanges(list.Select(x => x.Id).ToList());
                                }
                                ChangesOnHold.RemoveItem(change.EntityInstanceID);
                            }
                        }
                        catch
                        {

                        }
                    }

                    // Second wave: field changes. They are handled after the new entities from the
                    // same batch, so a create and an update in one batch succeed in that order.
                    foreach (var change in changes.Where(x => x.NewEntity == null).ToList())
                    {
                        try
                        {
                            // The target exists, so the change is merged. For a deleted target,
                            // the change is dropped with a warning and, on a main hub, reported as
                            // saved. Otherwise it waits in ChangesOnHold for the entity to arrive.
                            if (_model.GetItem(change.EntityInstanceID) != null)
                            {
                                MergeChange(change);
                            }
                            else if (_store.DeletedItems.ContainsKey(change.EntityInstanceID))
                            {
                                //Dont report deleted items concurrent
                                if (_store.IsMainHub)
                                {
                                    _store.ReportSavedChanges(new List<Guid>() { change.Id });
                                }
                                _log.Warning("Change attempted on already deleted item! instanceID= " + change.EntityInstanceID.ToString() + " entityTypeID= " + change.EntityTypeID.ToString(), "MergeChangeWorkingMethod");
                            }
                            else
                            {
                                AddChangeToOnholdCollection(change);
                            }

                            // Reached only if nothing above threw. A change moved to ChangesOnHold
                            // leaves PendingChanges here, so it is not merged twice.
                            PendingChanges.RemoveItem(change);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }

                // Runs on pass 0 and then every 1000th pass, i.e. at least every 500 seconds with
                // the default 500 ms wait.
                if (_numberOfExecutions % 1000 == 0)
                {
                    var onHoldLists = ChangesOnHold.GetList();
                    foreach (List<ChangeBase> onholdlist in onHoldLists)
                    {
                        var change = onholdlist.OrderByDescending(x => x.ChangeDate).FirstOrDefault();
                        // An instance's held changes are dropped when even its newest change is
                        // more than one hour older than RSDateTime.Now.
                        if (change == null || change.ChangeDate < RSDateTime.Now.AddHours(-1)) ChangesOnHold.RemoveItem(change.EntityInstanceID);
                    }
                }

                // The wait handle mergeChangeWait is never set in this code, so WaitOne simply pauses
                // the loop for MergeChangeSleeptime milliseconds between passes.
                mergeChangeWait.WaitOne(MergeChangeSleeptime);
                // Counted after the wait, so the cleanup check above sees 0 on the very first
                // pass.
                _numberOfExecutions++;
            }
        }

        /// <summary>
        /// Creates the list for an instance on its first held change. Later changes call Add on the
        /// list returned by GetItem, which keeps the per-instance order of arrival.
        /// </summary>
        private void AddChangeToOnholdCollection(ChangeBase change)
        {
            if (!ChangesOnHold.ContainsKey(change.EntityInstanceID))
            {
                ChangesOnHold.AddItem(change.EntityInstanceID, new List<ChangeBase>() { change });
            }
            else
            {
                ChangesOnHold.GetItem(change.EntityInstanceID).Add(change);
            }
        }
        #endregion

        #region EventHandlers
        private void _store_SettingsChangedEvent(object sender, SettingsChangedEventArgs e)
        {
            // Each store event handler below forwards a fixed event name to
            // SendAndLogInformationMessage.
            SendAndLogInformationMessage("SettingsChangedEventArgs");
        }

        private void _store_ConnectionLostEvent(object sender, ConnectionLostEventArgs e)
        {
            SendAndLogInformationMessage("ConnectionLostEventArgs");
        }

        private void _store_ConnectedEvent(object sender, ConnectedEventArgs e)
        {
            SendAndLogInformationMessage("ConnectedEventArgs");
        }
        #endregion


        private void FrameworkReloadMessageAction(FrameworkReloadMessage msg)
        {
            // A framework reload message reloads the whole model through LoadModel.
            LoadModel();
        }


        #region Properties
        /// <summary>
        /// Exposes the definition dictionary itself. Replacing it changes the set MergeChange looks
        /// up by EntityTypeId for new items.
        /// </summary>
        public Dictionary<Guid, RSMetaEntity> EntityDefinitions
        {
            get
            {
                return _entityDefinitions;
            }
            set
            {
                _entityDefinitions = value;
            }
        }
        #endregion




        #region "Members"

        IUnityContainer _container;
        IDataStore _store;
        IEnvironment _environment;
        ILog _log;
        IComponentFactory _factory;
        IEventDispatcher _eventDispatcher;
        IDataModel _model;
        IPythonHost _python;
        IMessenger _messenger;
        ISerializeHelper _serializeHelper;

        IRSItemDataProxy _typeBuilder;
        IClientStatisticService _statistics;


        private ThreadWorker _threadWorker;

        /// <summary>
        /// The long-running merge loop task started in the constructor.
        /// </summary>
        private Task _changeMerger;

        private Dictionary<Guid, RSMetaEntity> _entityDefinitions;
        IDispatcherHelper _dispatcherHelper;

        //Pre Init
        ProgressMessenger PreInitProgress;
        /// <summary>
        /// Flag for the pre-initialisation phase; it starts out true.
        /// </summary>
        bool PreInitIsActive = true;
        /// <summary>
        /// Thread-safe list of raw entities that belongs to the pre-initialisation state.
        /// </summary>
        ThreadsafeGenericList<RSEntity> entityList = new ThreadsafeGenericList<RSEntity>();
        Task CurrentInit = null;

        /// <summary>
        /// Cache of message keys mapped to flags.
        /// </summary>
        Dictionary<string, bool> messageCache = new Dictionary<string, bool>();
        private Guid PluginMaster = Guid.Parse("feb2d9c6-df75-4cf6-a52a-d5794689119f");


        #endregion
    }
}
