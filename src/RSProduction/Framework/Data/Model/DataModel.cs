using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading;

using Unity;

using ALNEVIO.RSProduction.Utils;
using ALNEVIO.RSProduction.Framework.Data;
using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.Framework.Scripting;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.Event;
using ALNEVIO.RSProduction.Framework.Infrastructure.Threading;
using ALNEVIO.RSProduction.Framework.Infrastructure.Messages;
using ALNEVIO.RSProduction.Framework.Workflow.ComponentModel;

using DataRepositoryShared;
using DataRepositoryShared.Data;
using DataRepositoryShared.Syncronization;

using Library.DataProxy;
using Library.DataRepositoryShared;
using Library.DataRepositoryShared.Xml;
using Library.DataRepositoryShared.DataPackaging;
using Library.DataProxy;

namespace ALNEVIO.RSProduction.Framework.Data.Model
{
    /// <summary>
    /// This is the class that holds all the data about the system.
    /// </summary>
    public class DataModel : IDataModel
    {
        /// <summary>
        /// Object hierarchy, used to determine inheritance of types
        /// </summary>
        public Tree<string> _typeHierarchy;
        public Tree<string> TypeHierarchy
        {
            get { return _typeHierarchy; }
        }

        /// <summary>
        /// This is a tree of the types in the model
        /// </summary>
        SearchTree _tree;

        /// <summary>
        /// DI container
        /// </summary>
        IUnityContainer _container;

        /// <summary>
        /// DAL
        /// </summary>
        IReportModelCache _reportModel;

        /// <summary>
        /// Data packaging service
        /// </summary>
        DataPackagingService _dataPackagingService;

        /// <summary>
        /// Data extractor
        /// </summary>
        IDataExtractor _dataExtractor;

        /// <summary>
        /// Event dispatcher
        /// </summary>
        IEventDispatcher _eventDispatcher;

        /// <summary>
        /// Dispatcher helper
        /// </summary>
        IDispatcherHelper _dispatcherHelper;

        /// <summary>
        /// Messenger instance
        /// </summary>
        IMessenger _messenger;

        /// <summary>
        /// Log instance
        /// </summary>
        ILog _log;

        /// <summary>
        /// The data access layer
        /// </summary>
        public IReportModelCache ReportModel
        {
            get { return _reportModel; }
            set { _reportModel = value; }
        }

        /// <summary>
        /// Data packaging service
        /// </summary>
        public DataPackagingService DataPackagingService
        {
            get { return _dataPackagingService; }
            set { _dataPackagingService = value; }
        }

        /// <summary>
        /// Collection of all items of every type during a session
        /// </summary>
        Dictionary<Guid, IRSProxyItem> _itemCol = new Dictionary<Guid, IRSProxyItem>();

        /// <summary>
        /// This locks the shared collection for making updates if the data is read on another thread
        /// </summary>
        ReaderWriterLockSlim _locker = new ReaderWriterLockSlim();

        /// <summary>
        /// This is the set of model items in transit that need to be processed
        /// </summary>
        ThreadsafeChangeBaseList changes = new ThreadsafeChangeBaseList();

        /// <summary>
        /// Default constructor
        /// </summary>
        public DataModel()
        {
            _tree = new SearchTree();
        }

        /// <summary>
        /// Constructor for DI
        /// </summary>
        public DataModel(IUnityContainer container)
            : this()
        {
            _container = container;

            // Resolve event dispatcher
            _eventDispatcher = _container.Resolve<IEventDispatcher>();

            _dispatcherHelper = _container.Resolve<IDispatcherHelper>();

            _messenger = _container.Resolve<IMessenger>();

            _log = _container.Resolve<ILog>();

            // Create new data access layer
            _reportModel = new ReportModelCache(_log, _container);

            _dataPackagingService = new DataPackagingService(_reportModel, this, _log);
        }

        /// <summary>
        /// Check that a definition exists.
        /// </summary>
        /// <param name="id">The entity definition id</param>
        /// <returns>True if the definition exists, false otherwise</returns>
        public bool ContainsDefinition(Guid id)
        {
            // A definition counts as present only when an item with this id is loaded in the
            // session, so this is the same check as ContainsItem(id).
            return GetItem(id) != null;
        }

        /// <summary>
        /// Get all the MetaEntities in the model
        /// </summary>
        public Dictionary<Guid, RSMetaEntity> EmptyTypes
        {
            get
            {
                // Returns null rather than throwing when no DataManager is registered, so callers
                // must check for null.
                if (_container.IsRegistered<DataManager>())
                    return _container.Resolve<DataManager>().EntityDefinitions;
                else return null;
            }
        }

        /// <summary>
        /// Create a reference collection of a type from an entitydefinition
        /// </summary>
        /// <param name="field">The entity definition</param>
        /// <returns>A reference collection of the referenced type</returns>
        public RSReferenceCollectionBase CreateManyCollection(RSMetaField field)
        {
            // The proxy type name is built from the field's data type under a fixed namespace, so
            // the resolver must know that name.
            Type refType = _container.Resolve<ITypeResolver>().Resolve(RSItemDataProxy.ProxyTypeNamespace + field.DataType.ToString());
            Type type = typeof(RSReferenceCollection<>).MakeGenericType(refType);
            return (RSReferenceCollectionBase)Activator.CreateInstance(type);
        }

        #region Add Data
        /// <summary>
        /// Get an instance of an item given its Guid.
        /// </summary>
        /// <param name="id">The id of the item</param>
        /// <returns>The proxy item instance</returns>
        public IRSProxyItem GetItem(Guid id)
        {
            // Passes Guid.Empty as the type, which is harmless because GetItem(type, id, inherit)
            // matches on id only.
            return this.GetItem(Guid.Empty, id, false);
        }

        /// <summary>
        /// Get an instance of an item given its types and its Guid.
        /// </summary>
        /// <param name="type">The type of the item</param>
        /// <param name="id">The id of the item</param>
        public IRSProxyItem GetItem(Guid type, Guid id, bool inherit = false)
        {
            // The type and inherit arguments are ignored; lookup is by id alone across every type
            // in the session.
            _locker.EnterReadLock();
            try
            {
                if (_itemCol.ContainsKey(id))
                    return _itemCol[id];
                return null;
            }
            finally
            {
                _locker.ExitReadLock();
            }
        }

        /// <summary>
        /// Create a new item
        /// </summary>
        /// <param name="type">The type of item to create</param>
        /// <returns>A proxy instance of the item created</returns>
        public IRSProxyItem CreateNew(Guid type)
        {
            if (_container.IsRegistered<DataManager>())
            {
                var item = _container.Resolve<DataManager>().CreateEmptyInstance(type);
                // OnCreate is optional per proxy type and is called dynamically only when the type
                // declares it.
                if(item.GetType().GetMethod("OnCreate") != null)
                    ((dynamic)item).OnCreate();
                return item;
            }
            else
                return null;
        }

        /// <summary>
        /// Create a new item from a script (for creating calculated items)
        /// </summary>
        public IRSProxyItem CreateNew(Guid type, Guid script)
        {
            var item = CreateNew(type);
            // Throws when no DataManager is registered, because CreateNew(type) then returns null.
            item.CreateScript = script;
            return item;
        }
        #endregion

        private void GetBaseTypes(List<IRSProxyItem> EntityDefinitions, IRSProxyItem definition, List<Guid> Types)
        {
            // Follows BaseTypeID links until a type is its own base or its base is not in the
            // list. A cycle longer than one step would recurse without end.
            if (definition.EntityTypeID != definition.BaseTypeID)
            {
                var baseType = EntityDefinitions.Where(x => x.EntityTypeID == definition.BaseTypeID).FirstOrDefault();
                if (baseType != null)
                {
                    Types.Add(definition.BaseTypeID);
                    GetBaseTypes(EntityDefinitions, baseType, Types);
                }
            }
        }

        #region Import / Insert
        /// <summary>
        /// Import the xml data.
        /// </summary>
        /// <param name="xmlData">The data to import.</param>
        /// <param name="parts">List of parts of part filters</param>
        public bool ImportEntitiesFromXML(string xmlData, IEnumerable<IRSProxyItem> parts = null)
        {
            try
            {
                // Resolve the entities in the xml.
                var proxies = ResolveEntitiesFromXML(xmlData, parts);

                // Import the resolved entities
                ImportEntities(parts, proxies);

                return true;
            }
            catch (Exception e)
            {
                _log.UnhandledException(e, "ImportEntitiesFromXML");
            }

            return false;
        }

        /// <summary>
        /// Import the resolved items.
        /// </summary>
        /// <param name="parts">The parts to add to items already in the model</param>
        /// <param name="proxies">The list of resolved items</param>
        public void ImportEntities(IEnumerable<IRSProxyItem> parts, List<IRSProxyItem> proxies)
        {
            foreach (IRSProxyItem entity in proxies)
            {
                var original = GetItem(entity.ID);

                if (original != null)
                {
                    // Copying field by field onto the existing instance keeps every reference
                    // other items hold to it valid. Any exception here is swallowed, so a partly
                    // copied item is still saved below.
                    try
                    {
                        // Copy the values to the original rather than overwriting so we dont break references.
                        var props = original.MetaEntity.Columns;
                        foreach (var prop in props.Values)
                        {
                            // "Parts" is merged separately below, and calculated fields are
                            // skipped so the copied data never overwrites derived values.
                            if (prop.Caption != "Parts" && !prop.IsCalculated)
                            {
                                string fieldName = TypeHelper.RemoveIllegalChars(prop.Caption);
                                dynamic newProp = TypeHelper.GetProperty(entity, fieldName);
                                // Many-references are appended to the existing collection rather
                                // than replaced, so links already on the original survive.
                                // Duplicates are not filtered here.
                                if (prop.IsReference && prop.ManyReference && newProp != null)
                                {
                                    var list = newProp as IEnumerable<IRSProxyItem>;
                                    dynamic col = TypeHelper.GetProperty(original, fieldName);
                                    foreach (var li in list)
                                        col.Add(li);
                                }
                                else
                                    TypeHelper.SetProperty(original, fieldName, newProp);
                            }
                        }
                        // Parts are added only when not already present. A null parts argument
                        // throws here, and the catch below then hides that exception.
                        foreach (var part in parts)
                        {
                            if (!((dynamic)original).Parts.Contains(part))
                                ((dynamic)original).Parts.Add(part);
                        }
                    }
                    catch { }

                    // Refresh
                    Save(original);
                }
                else
                {
                    // An entity not yet in the session is saved as it is; Save goes through the
                    // data manager, which decides how it reaches the model.
                    Save(entity);
                }
            }
        }

        /// <summary>
        /// Resolve entities from xml.
        /// </summary>
        /// <param name="xmlData">The xml containting entity data</param>
        /// <param name="parts">The list of part filters to add to the imported items</param>
        /// <returns>The list of proxy instances</returns>
        public List<IRSProxyItem> ResolveEntitiesFromXML(string xmlData, IEnumerable<IRSProxyItem> parts = null)
        {
            // Load the xml
            XmlSerializer xmlSerializer = new XmlSerializer();
            var data = xmlSerializer.DataFromXml(xmlData);

            // The datamanager
            var dataManager = _container.Resolve<DataManager>();
            var metaEntities = dataManager.EntityDefinitions;

            var entities = new List<RSEntity>();

            foreach (var e in data)
            {
                // Entities whose type has no definition are dropped without logging, so the result
                // can hold fewer items than the xml.
                if (metaEntities.ContainsKey(e.EntityTypeId))
                {
                    // Check the entity is not missing any meta entity field (columns).
                    AddMissingFields(metaEntities, e);
                    entities.Add(e);
                }
            }

            var proxies = dataManager.CreateProxyInstances(entities);
            // Proxies are built first and initialised against the same entity list, so both calls
            // must receive the same entities.
            dataManager.InitializePreInitProxyInstances(proxies, entities);

            foreach (var proxy in proxies)
            {
                // Add parts filters
                if (parts != null && parts.Count() > 0)
                {
                    foreach (var part in parts)
                    {
                        ((dynamic)proxy).Parts.Add(part);
                    }
                }

                // Mark as new so static items will be saved
                proxy.IsNew = true;
            }

            return proxies.ToList();
        }

        /// <summary>
        /// Check that all entity fields are in the entity data. If they are not, add them.
        /// </summary>
        private static void AddMissingFields(Dictionary<Guid, RSMetaEntity> MetaEntities, RSEntity entity)
        {
            var MetaEntity = MetaEntities[entity.EntityTypeId];
            foreach (var field in MetaEntity.Columns)
            {
                if (!entity.FieldData.ContainsKey(field.Key))
                {
                    // Add
                    RSField newField = new RSField();
                    newField.FieldDefinitionId = field.Key;
                    newField.IsReference = field.Value.IsReference;
                    if (field.Value.IsReference && field.Value.ManyReference)
                    {
                        newField.DataValue = new List<Guid>();
                    }
                    else
                    {
                        newField.DataValue = "";
                    }
                    entity.FieldData.Add(field.Key, newField);
                }
            }
        }

        /// <summary>
        /// Insert entities from xml.
        /// </summary>
        /// <param name="xmlData">The xml data</param>
        /// <param name="entityType">The type to import (all other types are dropped)</param>
        /// <returns>True if successful, false otherwise</returns>
        public bool InsertEntitiesFromXML(string xmlData, Guid entityType)
        {
            try
            {
                var dataManager = _container.Resolve<DataManager>();
                var metaEntities = dataManager.EntityDefinitions;

                // Load the xml
                XmlSerializer xmlSerializer = new XmlSerializer();
                // Every record of another type is discarded before ids are rewritten, so only
                // entityType is copied.
                var data = xmlSerializer.DataFromXml(xmlData).Where(e => e.EntityTypeId == entityType).ToList();

                foreach (var e in data)
                {
                    // Set new id
                    e.Id = Guid.NewGuid();

                    // Update caption
                    foreach (var f in e.FieldData.Values)
                    {
                        // This indexes the definitions and columns directly, so an unknown type or
                        // field throws. The catch below then logs the error and returns false,
                        // after earlier records may already be saved.
                        if (metaEntities[e.EntityTypeId].Columns[f.FieldDefinitionId].IsCaption)
                        {
                            // Set new caption
                            f.DataValue = f.DataValue?.ToString() + " - copy";
                        }
                    }
                }

                var proxies = dataManager.CreateProxyInstances(data);
                dataManager.InitializePreInitProxyInstances(proxies, data);

                foreach (var proxy in proxies)
                {
                    // Mark as new so static items will be saved
                    proxy.IsNew = true;
                    Save(proxy);
                }

                return true;
            }
            catch (Exception e)
            {
                _log.UnhandledException(e, "InsertEntitiesFromXML");
            }

            return false;
        }
        #endregion

        #region Save
        /// <summary>
        /// Save the item in the backing store
        /// </summary>
        /// <param name="item">The item to save</param>
        public void Save(IRSProxyItem item)
        {
            var dataManager = _container.Resolve<DataManager>();
            dataManager.Save(item);
        }

        /// <summary>
        /// Save a collection of items
        /// </summary>
        public void Save(IEnumerable<IRSProxyItem> items)
        {
            var dataManager = _container.Resolve<DataManager>();
            dataManager.Save(items);
        }
        #endregion

        #region Add / Merge item(s)
        /// <summary>
        /// Add an item to the model
        /// </summary>
        /// <param name="item">The item to add</param>
        public void AddItem(IRSProxyItem item)
        {
            InternalAddItem(item);
        }

        private void InternalAddItem(IRSProxyItem item)
        {
            _locker.EnterWriteLock();
            try
            {
                // An id already present is silently ignored, so the first instance added wins. The
                // tree and dictionary are updated together under the write lock to keep them
                // consistent.
                if (!_itemCol.ContainsKey(item.ID))
                {
                    _itemCol.Add(item.ID, item);
                    _tree.Add(item);
                }
            }
            finally
            {
                _locker.ExitWriteLock();
            }

            // Update UI
            if (item.Initialized)
            {
                SendModelChangedMessage<ModelItemAdded>(item);
                this.ReportModel.AddItem(item);
            }
        }

        /// <summary>
        /// Merge new item into model by sending ItemAddedSyncedEvent
        /// </summary>
        public void MergeNewItem(IRSProxyItem item)
        {
            // Add
            InternalAddItem(item);

            // Re-add
            _eventDispatcher.RaiseEvent(new ItemSyncedEvent { Item = item });
            // Both events are raised even when InternalAddItem ignored the item as a duplicate.
            _eventDispatcher.RaiseEvent(new ItemAddedSyncedEvent { Item = item });
        }
        #endregion

        #region Remove item(s)
        /// <summary>
        /// Remove an item from the session
        /// </summary>
        /// <param name="item">The item to remove</param>
        public void RemoveItemFromModel(IRSProxyItem item)
        {
            // The item is flagged disabled before its links are cleared, so reference changes made
            // during cleanup can observe that it is being removed.
            item.Disabled = true;

            // Changes are collected first and applied afterwards, so reference properties are not
            // modified while GetReferences is being enumerated.
            List<Action> refChanges = new List<Action>();
            if (item.MetaEntity != null)
            {
                // Clean up references
                var references = item.GetReferences();
                foreach (var r in references)
                {
                    if (!r.IsCalculated)
                    {
                        if (r.IsManyReference)
                        {
                            var list = TypeHelper.GetProperty(item, r.PropertyName);
                            if (list != null && list is RSReferenceCollectionBase)
                            {
                                refChanges.Add(() =>
                                {
                                    RSReferenceCollectionBase li = list as RSReferenceCollectionBase;
                                    // Iterates over a snapshot, because removing from li while
                                    // enumerating it directly would invalidate the enumerator.
                                    // Each failed removal is logged and the rest continue.
                                    var llist = li.ToList();
                                    foreach(var i in llist)
                                    {
                                        try
                                        {
                                            li.Remove(i);
                                        }
                                        catch(Exception e)
                                        {
                                            _log.Error("Unable to delete item in reference collection", e, "RemoveItemFromModel");
                                        }
                                    }
                                });
                            }
                        }
                        else
                        {
                            var prop = TypeHelper.GetProperty(item, r.PropertyName);
                            if (prop != null && prop is IRSProxyItem)
                            {
                                refChanges.Add(() => { TypeHelper.SetProperty(item, r.PropertyName, null); });
                            }
                        }
                    }
                }
            }

            // Apply changes
            foreach (var i in refChanges)
            {
                try
                {
                    // A failure in one reference cleanup is logged and does not stop the others or
                    // the removal itself.
                    i();
                }
                catch (Exception e)
                {
                    _log.UnhandledException(e, "RemoveItemFromModel");
                }
            }

            // Remove the item
            InternalRemove(item);
        }

        /// <summary>
        /// Remove an item from the model
        /// </summary>
        /// <param name="item">The item to remove</param>
        void InternalRemove(IRSProxyItem item)
        {
            // Remove the item
            bool removed = false;
            _locker.EnterWriteLock();
            try
            {
                if (item != null)
                {
                    // Items are removed from both the tree and the dictionary under one write
                    // lock, keeping the two indexes in step.
                    _tree.Remove(item.EntityTypeID, item.ID);

                    // Remove from all instances
                    removed = _itemCol.Remove(item.ID);
                }
            }
            finally
            {
                _locker.ExitWriteLock();
            }

            // Synchronise the report model
            if (removed)
            {
                SendModelChangedMessage<ModelItemRemoved>(item);
                ReportModel.RemoveItemDeferred(item);
            }
        }

        private void SendModelChangedMessage<T>(IRSProxyItem item) where T : MessageBase, new()
        {
            T message = new T();
            message.Items = new IRSProxyItem[] { item };

            // The send is marshalled through the dispatcher helper because listeners may update
            // the UI.
            _dispatcherHelper.Invoke(() => _messenger.Send(message));
        }
        #endregion

        #region Get items
        /// <summary>
        /// Get all the items of a type
        /// </summary>
        /// <param name="type">The type to get</param>
        /// <returns>A list of items of the type</returns>
        public IList<IRSProxyItem> GetItems(Guid type, bool inherit = true)
        {
            _locker.EnterReadLock();
            try
            {
                List<IRSProxyItem> lst = new List<IRSProxyItem>();
                // Items of exactly this type come first, followed by items of each descendant type
                // in the hierarchy. With no hierarchy loaded, inherit has no effect.
                lst.AddRange(_tree.GetSubValues(type));

                if(inherit)
                {
                    if (_typeHierarchy != null)
                    {
                        List<string> children = _typeHierarchy.GetChildren(type.ToString());
                        foreach (string child in children)
                        {
                            lst.AddRange(_tree.GetSubValues(new Guid(child)));
                        }
                    }
                }

                return lst;
            }
            finally
            {
                _locker.ExitReadLock();
            }
        }

        public IList<IRSProxyItem> GetItems(String type, bool inherit = true)
        {
            // Guid.Parse throws on malformed text, unlike the TryParse-based string overloads
            // below.
            return this.GetItems(Guid.Parse(type), inherit);
        }

        /// <summary>
        /// Get all the items in the model.
        /// </summary>
        /// <returns>A list of all the items in the model</returns>
        public IList<IRSProxyItem> GetAllItems()
        {
            _locker.EnterReadLock();
            try
            {
                var lst = new List<IRSProxyItem>();
                // Returns a copy taken under the read lock, so callers can enumerate it while
                // other threads add or remove items.
                lst.AddRange(_itemCol.Values);
                return lst;
            }
            finally
            {
                _locker.ExitReadLock();
            }
        }
        #endregion

        #region Merge Changes
        /// <summary>
        /// Add a new change to the set of changes.
        /// </summary>
        /// <param name="change">The change to add</param>
        public void AddNewChange(ChangeBase change)
        {
            changes.AddItem(change);
        }

        /// <summary>
        /// Get all the changes in the model
        /// </summary>
        /// <returns>List of all changes</returns>
        public IList<ChangeBase> GetAllChanges()
        {
            // Reading the list also empties it, so each change is handed out only once.
            return changes.GetAndClearList();
        }

        /// <summary>
        /// Merge a change with the item in the model
        /// </summary>
        /// <param name="change">The change to merge</param>
        public bool MergeChange(ChangeBase change)
        {
            var item = GetItem(change.EntityTypeID, change.EntityInstanceID);
            if (item != null)
            {
                try
                {
                    // Update the item
                    item.UpdateWithChanges(change);

                    // Update UI
                    ReportModel.AddItem(item, true);

                    // Fire item synced event
                    _eventDispatcher.RaiseEvent(new ItemSyncedEvent { Item = item, Change = change });
                }
                catch(Exception e)
                {
                    _log.UnhandledException(e, "MergeChange");
                }

                if (item.EntityTypeID == RSEntityTypes.RSPythonLibrary)
                {
                    if (item.EntityTypeID == RSEntityTypes.RSPythonLibrary)
                    {
                        // Changing a Python library item reinitialises the script engine so the
                        // new library code takes effect.
                        var host = _container.Resolve<IPythonHost>();
                        host.InitializePythonEngine();
                    }
                }

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Merge multiple changes with the model.
        /// </summary>
        /// <param name="changes">The changes to merge</param>
        public void MergeChanges(IEnumerable<ChangeBase> changes)
        {
            foreach (var change in changes)
            {
                // The per-change result is discarded, so changes for items not in the session are
                // silently skipped.
                MergeChange(change);
            }
        }
        #endregion

        #region Save items
        /// <summary>
        /// OBSOLETE - USE SAVE
        /// </summary>
        [Obsolete("Use save instead")]
        public void SaveNewItem(IRSProxyItem item)
        {
            SaveNewItem(new List<IRSProxyItem> { item });
        }

        /// <summary>
        /// OBSOLETE - USE SAVE
        /// </summary>
        [Obsolete("Use save instead")]
        public void SaveNewItem(List<IRSProxyItem> items)
        {
            var dataManager = _container.Resolve<DataManager>();
            dataManager.Save(items);
        }

        /// <summary>
        /// Save changes on an item.
        /// </summary>
        /// <param name="item">The item to save changes for</param>
        public void SaveChangesOnItem(IRSProxyItem item)
        {
            var dataManager = _container.Resolve<DataManager>();
            dataManager.Save(item);
        }
        #endregion

        /// <summary>
        /// Data Extractor
        /// </summary>
        public IDataExtractor DataExtractor
        {
            get
            {
                // The extractor is resolved on first use instead of in the constructor.
                if (_dataExtractor == null)
                {
                    _dataExtractor = _container.Resolve<IDataExtractor>();
                }
                return _dataExtractor;
            }
        }

        /// <summary>
        /// Get a list of the dimension types registered in the model
        /// </summary>
        public ObservableCollection<Dimension> AllDimensionTypes
        {
            get
            {
                var collection = new ObservableCollection<Dimension>();

                // Get all dimension models
                var dims = this.GetItems(RSEntityTypes.RSDimensionModel);
                // Each dimension model adds its own type, plus every type that owns one of its
                // field definitions, recursively. Types are added only once.
                foreach (dynamic dimModel in dims)
                {
                    // Get the dimension from the model using the guid
                    Guid dimGuid = new Guid(dimModel.DimensionGUID);
                    RSMetaEntity dim = null;
                    // EmptyTypes returns null when no DataManager is registered, and this would
                    // then throw.
                    if (this.EmptyTypes.ContainsKey(dimGuid))
                        dim = this.EmptyTypes[dimGuid];

                    if (dim != null)
                    {
                        collection.Add(new Dimension { EntityTypeID = dimGuid, Name = dim.Caption });
                        if (dimModel.FieldDefinitionModels != null)
                        {
                            foreach (var propModel in dimModel.FieldDefinitionModels)
                            {
                                // Takes the first definition that has this column id. If several
                                // share the column, the order of the dictionary decides which one
                                // is used.
                                RSMetaEntity defn = (from x in this.EmptyTypes.Values
                                                     where x.Columns.ContainsKey(new Guid(propModel.FieldDefinitionGuid))
                                                     select x).FirstOrDefault();

                                if (defn != null && (collection.Count(x => x.EntityTypeID == defn.ID) > 0) == false)
                                {
                                    collection.Add(new Dimension { EntityTypeID = defn.ID, Name = defn.Caption });
                                }

                                // Load any sub items
                                this.LoadDimensionProperties(propModel, collection);
                            }
                        }
                    }
                }

                return collection;
            }
        }

        /// <summary>
        /// Load the property models for a dimension to get credit for fields refererwhere they are used.
        /// </summary>
        private void LoadDimensionProperties(dynamic PropertyModel, ObservableCollection<Dimension> dimensions)
        {
            if (PropertyModel.FieldDefinitionModels != null)
            {
                foreach (var propModel in PropertyModel.FieldDefinitionModels)
                {
                    RSMetaEntity defn = (from x in this.EmptyTypes.Values
                                         where x.Columns.ContainsKey(new Guid(propModel.FieldDefinitionGuid))
                                         select x).FirstOrDefault();

                    if (defn != null && (dimensions.Count(x => x.EntityTypeID == defn.ID) > 0) == false)
                    {
                        dimensions.Add(new Dimension { EntityTypeID = defn.ID, Name = defn.Caption });
                    }

                    // Load any sub items
                    if (propModel.FieldDefinitionGuid != PropertyModel.FieldDefinitionGuid)
                        this.LoadDimensionProperties(propModel, dimensions);
                }
            }
        }

        #region String overloads
        public IRSProxyItem GetItem(string id)
        {
            Guid parsedId;
            if (Guid.TryParse(id, out parsedId))
            {
                return GetItem(parsedId);
            }
            else
                return null;
        }

        public IRSProxyItem CreateNew(string type)
        {
            Guid parsedType;
            if (Guid.TryParse(type, out parsedType))
            {
                return CreateNew(parsedType);
            }
            else
                return null;
        }

        /// <summary>
        /// Check the context contins an item
        /// </summary>
        /// <param name="item">The item to check</param>
        /// <returns>True if the item is in the context, false otherwise</returns>
        public bool ContainsItem(IRSProxyItem item)
        {
            if (item != null)
                return ContainsItem(item.ID);
            else
                return false;
        }

        /// <summary>
        /// Check the context contains an item
        /// </summary>
        /// <param name="id">The guid id to check</param>
        /// <returns>True if the item is in the context, false otherwise</returns>
        public bool ContainsItem(Guid id)
        {
            _locker.EnterReadLock();
            try
            {
                return _itemCol.ContainsKey(id);
            }
            finally
            {
                _locker.ExitReadLock();
            }
        }

        /// <summary>
        /// Check the context contains an item
        /// </summary>
        /// <param name="id">The id to check</param>
        /// <returns>True if the item is in the context, false otherwise</returns>
        public bool ContainsItem(string id)
        {
            Guid parsedId;
            if (Guid.TryParse(id, out parsedId))
            {
                return ContainsItem(parsedId);
            }
            else
                return false;
        }
        #endregion
    }
}
