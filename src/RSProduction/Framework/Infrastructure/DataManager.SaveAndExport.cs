/*
 * Turns proxy items into change records for the store, runs client start-up once the pre-init load
 * finishes, and exports the in-memory model to a zip file. Deletes and new-item saves both build
 * an RSEntity, wrap it in a ChangeBase with a fresh Id, and pass it to SendChangeToServer, which
 * drops it when the environment's DisableSave flag is set. After a successful load, LoadCallback
 * runs the start-up chain only when the store's InitializeOnPreInit is set. That chain initializes
 * the environment, registers message and store handlers, starts Python and the event threads,
 * marks the framework initialized and signals a named wait handle. Export writes XML files into a
 * temporary directory, zips them and reports progress on a small form driven through the
 * dispatcher.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Windows.Forms;

using Deedle;

using DataRepositoryShared.Data;
using DataRepositoryShared.Syncronization;
using Library.DataRepositoryShared.Xml;

using Unity;

using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure.Messages;
using ALNEVIO.RSProduction.Framework.Scripting;
using ALNEVIO.RSProduction.Framework.UI;
using ALNEVIO.RSProduction.Utils;
using ALNEVIO.RSProduction.Framework.Infrastructure.Event;
using ALNEVIO.RSProduction.Framework.Infrastructure.Threading;

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    public partial class DataManager
    {
        /// <summary>
        /// Pairs a source item and one of its field definitions with the ID of the entity that the
        /// field points to.
        /// </summary>
        private class LostReference
        {
            public IRSProxyItem SourceEntity { get; set; }
            public RSMetaField FieldDefinition { get; set; }
            public Guid DestinationEntityID { get; set; }
        }

        /// <summary>
        /// Returns false and does nothing when the model does not hold the item. Otherwise it sends
        /// a delete request, removes the item locally and returns true, even if DisableSave stopped
        /// the request from being queued.
        /// </summary>
        public bool DeleteItem(
                    IRSProxyItem item)
        {
            if (!_model.ContainsItem(item))
                return false;


            // The hook is found by reflection and called through dynamic, so any item class with a
            // public OnDelete takes part. An exception thrown by the hook is only logged, and the
            // delete still goes ahead.
            if (item.GetType().GetMethod("OnDelete") != null)
            {
                try
                {
                    ((dynamic)item).OnDelete();
                }
                catch (Exception e)
                {
                    _log.Error("Failed OnDelete with \"" + item.Caption + "\": " + "\n" + e.ToString(), "DeleteItem");
                }

            }

            // A delete is sent as the same entity marked Disabled, with an empty FieldData map, so
            // no field values travel with it.
            var entityToDelete = new RSEntity();

            entityToDelete.BaseTypeId = item.MetaEntity.BaseTypeID;
            entityToDelete.CreateDate = RSDateTime.Now;
            entityToDelete.Disabled = true;
            entityToDelete.EntityTypeId = item.EntityTypeID;
            entityToDelete.Id = item.ID;
            entityToDelete.Source = item.DataSource;
            entityToDelete.FieldData = new Dictionary<Guid, RSField>();

            var deleteChange = new ChangeBase();
            deleteChange.ChangeDate = RSDateTime.Now;
            deleteChange.EntityInstanceID = item.ID;
            deleteChange.EntityTypeID = item.EntityTypeID;
            deleteChange.Id = Guid.NewGuid();
            deleteChange.NewEntity = entityToDelete;

            SendChangeToServer(deleteChange);
            item.Disabled = true; // set to disabled immediately, as to prevent the user modifying this item while we send it to the server. When/If the delete request comes back approved, this item will be deleted for real.
            // Model removal runs on the dispatcher thread with a 60000 timeout argument, after the
            // change has already been handed to the store.
            _dispatcherHelper.InvokeSynchronized(() => _model.RemoveItemFromModel(item), 60000);
            _statistics.ItemDeleted();
            return true;
        }


        /// <summary>
        /// Saves the items one at a time in enumeration order. An exception from one item stops the
        /// items after it.
        /// </summary>
        public void Save(IEnumerable<IRSProxyItem> items)
        {
            foreach (var item in items)
            {
                Save(item);
            }

        }

        /// <summary>
        /// Looks up each item before sending its change. The change is sent even when the model no
        /// longer holds the item, but ItemSavedEvent and the save statistic only happen when the
        /// item is found. ClientStatistics items never count toward the statistic.
        /// </summary>
        private void SaveChangeItems(IList<ChangeBase> changes)
        {
            foreach (var change in changes)
            {
                IRSProxyItem item = _environment.Model.GetItem(change.EntityInstanceID);
                SendChangeToServer(change);
                if (item != null)
                {
                    _eventDispatcher.RaiseEvent(new ItemSavedEvent() { Item = item, Change = change});
                    if (item.EntityTypeID != DataRepositoryShared.RSEntityTypes.ClientStatistics)
                        _statistics.ItemSaved();
                }
            }
        }

        /// <summary>
        /// The hook runs first, then the item stops being new and joins the model. Its references
        /// are updated on the dispatcher before the full field snapshot is sent. A failure in
        /// SendChanges is logged and not rethrown, so the item stays in the model as saved.
        /// </summary>
        private void SaveNewItem(IRSProxyItem item)
        {

            if (item.GetType().GetMethod("OnSaveNew") != null)
            {
                try
                {
                    ((dynamic)item).OnSaveNew();
                }
                catch (Exception e)
                {
                    _log.Error("Failed OnSaveNew with \"" + item.Caption + "\": " + "\n" + e.ToString(), "SaveNewItem");
                }

            }

            item.IsNew = false;

            _model.AddItem(item);

            _dispatcherHelper.InvokeSynchronized(() => 
                    UpdateReferences(item, false, false), 60000);

            try
            {
                SendChanges(item);
            }
            catch (Exception e)
            {
                _log.Error("Failed OnCreate with \"" + item.Caption + "\": " + "\n" + e.ToString(), "SaveNewItem");
            }
        }

        /// <summary>
        /// Builds a snapshot with one RSField for every column in MetaEntity.Columns, reading each
        /// value from the item property whose name is the column caption with illegal characters
        /// removed. Non-calculated reference columns carry a List&lt;Guid&gt;. For example, a
        /// many-reference holding items A and B gives [A, B], and a null single reference gives an
        /// empty list. Other non-calculated columns carry the serialized value. Calculated columns
        /// still get an RSField, but its DataValue is never set.
        /// </summary>
        private void SendChanges(IRSProxyItem item)
        {

            var entity = new RSEntity();

            entity.BaseTypeId = item.MetaEntity.BaseTypeID;
            entity.CreateDate = RSDateTime.Now; 
            entity.Disabled = false;
            entity.EntityTypeId = item.EntityTypeID;
            entity.Id = item.ID;
            entity.Source = item.DataSource;
            entity.FieldData = new Dictionary<Guid, RSField>();

            var change = new ChangeBase();
            change.ChangeDate = RSDateTime.Now;
            change.EntityInstanceID = item.ID;
            change.EntityTypeID = item.EntityTypeID;
            change.Id = Guid.NewGuid();
            change.NewEntity = entity;

            foreach (var columnDefinition in item.MetaEntity.Columns)
            {
                var property = new RSField();
                property.FieldDefinitionId = columnDefinition.Key;

                if (columnDefinition.Value.IsReference && !columnDefinition.Value.IsCalculated)
                {

                    var relations = new List<Guid>();
                    if (columnDefinition.Value.ManyReference)
                    {
                        // A null collection leaves the empty list in place, so the field is still
                        // sent and holds no IDs.
                        var val = (RSReferenceCollectionBase)TypeHelper.GetProperty(item, TypeHelper.RemoveIllegalChars(columnDefinition.Value.Caption));
                        if(val != null)
                            relations = new List<Guid>(val.Select(x => x.ID).ToList());
                    }
                    else
                    {
                        var val = (IRSProxyItem)TypeHelper.GetProperty(item, TypeHelper.RemoveIllegalChars(columnDefinition.Value.Caption));
                        if (val != null)
                            relations.Add(val.ID);
                    }
                    property.DataValue = relations;
                }
                else if (!columnDefinition.Value.IsCalculated)
                {
                    var value = TypeHelper.GetProperty(item, TypeHelper.RemoveIllegalChars(columnDefinition.Value.Caption));
                    property.DataValue = _serializeHelper.SerializeObject(value);
                }

                entity.FieldData.Add(property.FieldDefinitionId, property);
            }

            // The new-item statistic is counted whether or not DisableSave lets the change
            // through.
            SendChangeToServer(change);
            if (item.EntityTypeID != DataRepositoryShared.RSEntityTypes.ClientStatistics)
                _statistics.NewItemSaved();

        }

        /// <summary>
        /// While DisableSave is set, the change is dropped here without any signal, so callers
        /// still update the model, events and statistics as if it had been sent.
        /// </summary>
        private void SendChangeToServer(ChangeBase change)
        {
            if(!ALNEVIO.RSProduction.Framework.UI.Model.Environment.Current.DisableSave)
                _store.AddNewChangeDataItem(change);
        }

        /// <summary>
        /// On success, start-up runs only when the store's InitializeOnPreInit is set. On error,
        /// the user is prompted and the error is broadcast as attempt N of 3.
        /// </summary>
        private void LoadCallback(IEnumerable<IRSProxyItem> collection, Exception error)
        {

            if (error == null)
            {
                if (_store.InitializeOnPreInit)
                    SendFrameworkInitializedMessage();
            }
            else
            {
                _log.Information("Load completed error", "LoadCallback");
                _log.Information("Load, Error: " + error.ToString(), "LoadCallback");
                int sleepSeconds = 30;
                _container.Resolve<IRSProductionApplication>().ShowMessagePrompt("Pre-init", error.Message);
                _dispatcherHelper.Invoke(() => _messenger.Send(new ErrorMessage {Message = "Attempt " + FailedLoadModelAttempts.ToString() + " of 3: " + error.ToString(), Error = error}));
                // Below 3 attempts, a retry notice is sent. At 3 or more, the counter is reset to
                // 1 and FrameworkInitializeFailed is sent in place of a retry notice.
                if (FailedLoadModelAttempts < 3)
                {
                    _dispatcherHelper.Invoke(() => _messenger.Send(new ErrorMessage { Message = "Attempting to download data again in " + sleepSeconds.ToString() + " seconds...", Error = error }));
                }
                else
                {
                    var msg = new FrameworkInitializeFailed()
                    {
                        Message =
                            "3 consecutive fails while downloading data - taking a break from auto-retry.",
                        Error = error
                    };
                    FailedLoadModelAttempts = 1;
                    _dispatcherHelper.Invoke(() => _messenger.Send(msg));
                }
            }
        }

        /// <summary>
        /// Start-up order matters. The environment and handlers are set up first and a forced GC
        /// with large-object-heap compaction runs. Then the log target gets the logger and
        /// environment, and the licence is loaded. Licence errors are logged and do not stop
        /// start-up.
        /// </summary>
        private void SendFrameworkInitializedMessage()
        {
            SendAndLogInformationMessage("Initializing after pre-init data loaded");
            InitializeApplicationAfterDataLoaded();
            SendAndLogInformationMessage("Client Framework initialized");

            _environment.GCCollectWithLargeObjectHeapDefragmentation();

            UI.ViewModel.NLogInfluxDBTarget.Log = _log;
            UI.ViewModel.NLogInfluxDBTarget.SetGSEnvironment(_environment);

            try
            {
                _environment.LicenseHandler.Load();
            }
            catch (LicenseException)
            {
                _log.Warning("The installation does not have a valid license installed", "SendFrameworkInitializedMessage");
            }
            catch (Exception e)
            {
                _log.UnhandledException(e, "SendFrameworkInitializedMessage");
            }
           

                
            // The flag and stored message are set before broadcasting, so a receiver that queries
            // the environment already sees the framework as initialized.
            _environment.FrameworkInitializedMessage = new FrameworkInitialized() {Message = "Framework initialized."};
            _environment.FrameworkInitialized = true;
            _dispatcherHelper.Invoke(() => _messenger.Send((FrameworkInitialized)_environment.FrameworkInitializedMessage));

            NotifyParentProcess();
        }

        /// <summary>
        /// Lets another process that created the named event wait until start-up has finished.
        /// Calling Set on the opened handle releases that waiter.
        /// </summary>
        static void NotifyParentProcess()
        {
            var args = Library.Utils.ParameterHolder.Parameters;
            // The handle name is the first startup argument that contains "FrameworkInitialized".
            // If no event by that name exists, TryOpenExisting leaves initializedEvent null and
            // nothing is signalled.
            var handle =
                args?.Where(x => x.Contains("FrameworkInitialized")).FirstOrDefault();
            if (!string.IsNullOrEmpty(handle))
            {
                EventWaitHandle initializedEvent;
                EventWaitHandle.TryOpenExisting(handle, out initializedEvent);
                initializedEvent?.Set();
            }
        }

        /// <summary>
        /// Handlers for save, new-item and reload messages are registered only after the
        /// environment is initialized. The store's change, connection, settings and server-time
        /// events are hooked before the Python engine and the event threads start.
        /// </summary>
        private void InitializeApplicationAfterDataLoaded()
        {
            _environment.Initialize();
            _dispatcherHelper.Invoke(() => _messenger.Send(new InformationMessage() {Message = "Environment initialized."}));
            _messenger.Register<SaveModelMessage>(this, SaveModelMessageAction);
            _messenger.Register<SaveNewItemMessage>(this, SaveNewItemMessageAction);
            _messenger.Register<FrameworkReloadMessage>(this, FrameworkReloadMessageAction);

            _store.ChangeRecievedEvent += _store_ChangeRecievedEvent;
            _store.ConnectedEvent += _store_ConnectedEvent;
            _store.ConnectionLostEvent += _store_ConnectionLostEvent;
            _store.SettingsChangedEvent += _store_SettingsChangedEvent;
            _store.ServerTimeUpdateEvent += _store_ServerTimeUpdateEvent;

            _python.InitializePythonEngine();


            InitializeEventHandlers();
            _dispatcherHelper.Invoke(() => _messenger.Send(new InformationMessage() { Message = "IOC and Events initialized." }));
            _dispatcherHelper.Invoke(() => _messenger.Send(new InformationMessage() { Message = "All done." }));

        }

        /// <summary>
        /// Stores server time minus local time in seconds. For example, server 12:00:05 against
        /// local 12:00:00 gives 5. The log shows how much this value moved from the previous one.
        /// </summary>
        private void _store_ServerTimeUpdateEvent(object sender, ServerTimeUpdateEventArgs e)
        {
            var previousDifference = RSDateTime.SyncDifference;
            RSDateTime.SyncDifference = (e.ServerTime - DateTime.Now).TotalSeconds;
            _log.Debug("Updated clock-syncronization to new value " + RSDateTime.SyncDifference + "s difference from old value = " + (RSDateTime.SyncDifference-previousDifference) + " Number of corrections " + RSDateTime.NumberOfCorrections + " Last correction amount " +RSDateTime.LastCorrection + " Last correction done " +RSDateTime.LastCorrectionDate, "_store_ServerTimeUpdateEvent");
        }

        private void InitializeEventHandlers()
        {
            _eventDispatcher.StartEventThreads();
        }

        /// <summary>
        /// ShuttingDown is set before the event threads stop. The pre-init, post-init, package and
        /// reset store events are then unhooked before the store disconnects.
        /// </summary>
        public void ShutDown()
        {
            _environment.ShuttingDown = true;
            _eventDispatcher.StopEventThreads();
            _store.EntityPackageRecievedEvent -= _store_EntityPackageRecievedEvent;
            _store.PreInitLoadCompleteEvent -= _store_PreInitLoadCompleteEvent;
            _store.PostInitLoadCompleteEvent -= _store_PostInitLoadCompleteEvent;
            _store.DataModelResetEvent -= _store_DataModelResetEvent;
            _store.Disconnect();
        }

        /// <summary>
        /// updateForm starts as a no-op and is replaced inside the dispatcher call once the form
        /// exists, so progress calls are harmless if form creation fails.
        /// </summary>
        public void ExportModelToFile(string filename, LocalDbMetaData meta)
        {
            Action<string, int, string> updateForm = (string text, int progress, string moreText) => { };
            _dispatcherHelper.Invoke(() =>
            {
                var exportProgress = new Form();
                exportProgress.Text = "Local model export";
                // Cancelling Closing stops the user from closing the window. It goes away only
                // through Dispose, either on the DONE call or from the Close button.
                exportProgress.Closing += (object sender, CancelEventArgs e) => { e.Cancel = true; };
                var panel = new FlowLayoutPanel();
                panel.AutoSize = true;
                panel.FlowDirection = FlowDirection.TopDown;
                exportProgress.Controls.Add(panel);

                var lblText = new Label();
                lblText.Text = "0/5 Preparing for export";
                lblText.Font = new Font("Calibri", 18);
                lblText.AutoSize = true;
                panel.Controls.Add(lblText);

                var progressBar = new ProgressBar();
                progressBar.Minimum = 0;
                progressBar.Maximum = 100;
                progressBar.Value = 0;
                progressBar.Height = 30;
                panel.Controls.Add(progressBar);

                var lblMoreText = new Label();
                lblMoreText.Text = "";
                lblMoreText.AutoSize = true;
                panel.Controls.Add(lblMoreText);

                var button = new Button();
                button.Text = "Close";
                button.Visible = false;
                button.Click += (a, b) => exportProgress.Dispose();
                panel.Controls.Add(button);

                exportProgress.SetBounds(10, 10, 500, 300);
                exportProgress.Resize += (a, b) => progressBar.Width = exportProgress.Width - 24;
                // Shrinking the width by one pixel fires Resize, which sizes the progress bar for
                // the first time.
                exportProgress.Width = exportProgress.Width - 1;
                updateForm = (string text, int progress, string moreText) =>
                {
                    _dispatcherHelper.Invoke(() =>
                    {
                        // "DONE" is a sentinel that disposes the form. A negative progress leaves
                        // the bar unchanged, and an empty moreText leaves the lower label
                        // unchanged.
                        if (moreText == "DONE")
                        {
                            exportProgress.Dispose();
                        }
                        else
                        {
                            lblText.Text = text;
                            if (0 <= progress)
                            {
                                progressBar.Value = progress;
                            }
                            if (0 < moreText.Length)
                            {
                                lblMoreText.Text = moreText;
                                // The Close button only appears when the lower text is wider than
                                // the form, as happens with the exception text on failure.
                                if (exportProgress.Width < lblMoreText.Width)
                                {
                                    exportProgress.Width = lblMoreText.Width + 12;
                                    button.Visible = true;
                                }
                            }
                        }
                    });
                };
                exportProgress.Show();
            });


            // The item snapshot is taken before the temporary directory is created. A failure to
            // create that directory is logged and rethrown, leaving the progress form open.
            var entities = _model.GetAllItems();

            var path = Path.GetTempPath();
            // A random name under the temp path gives each export its own empty folder to zip.
            var root = Path.GetRandomFileName();
            var tempDirectory = Path.Combine(path, root);
            DirectoryInfo di;

            try
            {
                di = Directory.CreateDirectory(tempDirectory);
            }
            catch (Exception ex)
            {
                _environment.Log.UnhandledException(ex, "ExportModelToFile");
                throw ex;
            }
            try
            {
                // Entity definitions come from the DataManager resolved from the container, not
                // from this instance.
                var definitions = _container.Resolve<DataManager>().EntityDefinitions;
                var users = _model.GetItems(DataRepositoryShared.RSEntityTypes.RSUser, true);
                var converter = new DataConverter(definitions, _container.Resolve<Library.DataProxy.Helpers.ISerializeHelper>());
                updateForm("1/5 Converting data", 10, "");
                ObservableCollection<RSEntity> boxed = converter.UnBoxItems(entities);
                // When no metadata is supplied, one is created stamped with the current
                // synchronized time.
                if (meta == null)
                    meta = new LocalDbMetaData() { CreateDate = RSDateTime.Now };

                using (var metaFile = File.OpenWrite(Path.Combine(tempDirectory, "meta")))
                {
                    var metaSerializer = new System.Xml.Serialization.XmlSerializer(typeof(LocalDbMetaData));
                    metaSerializer.Serialize(metaFile, meta);
                    var metaWriter = new StreamWriter(metaFile);
                    metaWriter.Flush();
                }

                using (var usersFile = File.OpenWrite(Path.Combine(tempDirectory, "users")))
                {
                    SerializeEntities(usersFile, converter.UnBoxItems(users).Cast<IXmlSerializable>().ToList(), "RSEntities", 2);
                }

                updateForm("2/5 Exporting definitions", 20, "");

                using (var definitionsFile = File.OpenWrite(Path.Combine(tempDirectory, "definitions")))
                {
                    SerializeEntities(definitionsFile, definitions.Values.Cast<IXmlSerializable>().ToList(), "RSMetaEntities", 2);
                }

                // Each entity type gets its own file, named by its type GUID, next to the meta,
                // users and definitions files.
                IEnumerable<IGrouping<Guid, RSEntity>> grouped = boxed.GroupBy(x => x.EntityTypeId);

                float groupCount = grouped.Count();
                var groupCounter = 0f;

                foreach (var group in grouped)
                {
                    using(var file = File.OpenWrite(Path.Combine(tempDirectory, group.Key.ToString())))
                    {
                        SerializeEntities(file, group.Cast<IXmlSerializable>().ToList(), "RSEntities", 2);
                    }
                    groupCounter++;
                    // Data files fill the 20 to 90 range of the bar. For example, with 4 groups,
                    // finishing the second gives 0.5, so the label reads 50% and the bar is set to
                    // 20 + 35 = 55.
                    var percentDone = groupCounter/groupCount;
                    updateForm($"3/5 Exporting data: {Math.Round(percentDone * 100)}%", 20+(int)(percentDone * 70), "");
                    
                }
                
                updateForm("4/5 Compressing", 90, "");

                // The temporary folder is deleted only after the zip has been written.
                ZipFile.CreateFromDirectory(tempDirectory, filename);
                di.Delete(true);// Delete temp files!

                updateForm("5/5 Export done!", 100, "");
                // The one-second pause lets the "done" state stay visible before the form is
                // disposed.
                System.Threading.Thread.Sleep(1000);
                updateForm("", -1, "DONE");


            }
            catch (Exception e)
            {
                _environment.Log.UnhandledException(e, "ExportModelToFile");
                // On failure, the full exception text goes into the lower label. That widens the
                // form and shows the Close button, which becomes the only way to dismiss it.
                updateForm("Export aborted, see log:", -1, e.ToString());
            }

        }

        /// <summary>
        /// Writes the root element with a FormatVersion attribute, then appends serialized batches
        /// of 5000 until a batch comes back empty. For example, 12000 items give batches of 5000,
        /// 5000 and 2000, then an empty fourth take ends the loop. An empty list produces only the
        /// opening and closing tags.
        /// </summary>
        private void SerializeEntities(Stream s, List<IXmlSerializable> boxed, string rootElement, long version = 2)
        {
            var serializer = new XmlSerializer();
            var take = 5000;

            var taken = boxed.Take(take).ToList();
            var done = 0;
            // The writer is flushed but not disposed, so the caller's using block still owns and
            // closes the stream.
            var sw = new StreamWriter(s);
            sw.Write($"<{rootElement} FormatVersion=\"{version}\">");
            while (taken.Count > 0)
            {
                var toWrite = serializer.ToXml(taken, version);
                sw.Write(toWrite);
                done += take;
                taken = boxed.Skip(done).Take(take).ToList();
            }
            sw.Write($"</{rootElement}>");
            sw.Flush();
        }



    }
}
