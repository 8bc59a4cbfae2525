/*
 * Connects proxy items to their stored entities and entity definitions, and routes saves by item
 * state. InitializePreInitProxyInstances registers every non-null proxy in the model and pairs
 * each one with its entity and definition. It passes each uninitialized pair to
 * InitializeProxyInstance, then adds all matched proxies to the report model and logs the failure
 * count and timings. Save deletes disabled items, saves new items and can run their create script,
 * and otherwise writes all pending model changes in the background. SendProgressMessage sends
 * progress messages through the dispatcher helper.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Scripting;
using DataRepositoryShared.Data;
using Library.DataProxy.Helpers;
using DataRepositoryShared.Syncronization;
using ALNEVIO.RSProduction.Framework.Infrastructure.Threading;
using DataRepositoryShared;
using Library.DataRepositoryShared;

using Data = DataRepositoryShared.Data;
using Library.DataProxy;
using ALNEVIO.RSProduction.Framework.Infrastructure.Event;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Utils.Time;
using Unity;
using ALNEVIO.RSProduction.Utils;

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    public partial class DataManager
    {
        public void InitializePreInitProxyInstances(IEnumerable<IRSProxyItem> proxies, IEnumerable<RSEntity> entities)
        {
            foreach (var proxy in proxies)
                if (proxy != null)
                    _model.AddItem(proxy);

            long errors = 0;

            DateTime start = DateTime.Now;

            // Inner joins: a null proxy, a proxy without a matching entity, or one whose
            // EntityTypeID has no definition, is left out and is never initialized or added to the
            // report model.
            var preInitSystemProxies = proxies.Where(p => p != null).Join(entities, p => p.ID, e => e.Id, (p, e) => new { p, e })
                .Join(_entityDefinitions.Values, a => a.p.EntityTypeID, m => m.ID, (a, m) => new { proxy = a.p, entity  = a.e, metaEntity = m }).ToList();

            var proxyCount = preInitSystemProxies.Count;

            TimeSpan initializeFieldTime = new TimeSpan(0);
            TimeSpan addToreportModelTime = new TimeSpan(0);

            try
            {

                for (int idx = 0; idx < proxyCount; idx++)
                {
                    var item = preInitSystemProxies[idx];

                    // Proxies that are already initialized are not initialized again, but they are
                    // still added to the report model below.
                    if (!item.proxy.Initialized)
                    {
                        DateTime initFieldsStart = DateTime.Now;

                        // Each call returns 1 on a caught failure and 0 otherwise, so errors
                        // counts failed proxies, not fields.
                        errors += InitializeProxyInstance(item.proxy, item.metaEntity, item.entity, _serializeHelper, _dispatcherHelper);

                        initializeFieldTime += DateTime.Now - initFieldsStart;
                    }
                }

                // Proxies whose initialization failed are added here as well, because a failure
                // only increments errors and leaves Initialized false.
                _model.ReportModel.AddItems(preInitSystemProxies.Select(x => x.proxy).ToList());

            }
            catch (Exception ex)
            {
                // An exception that escapes the loop or AddItems skips adding to the report model
                // and is not counted in errors.
                _log.UnhandledException(ex, "InitializePreInitProxyInstances");
            }

            _log.Information($"Total error during model initialization: {errors}  Total time: {(DateTime.Now - start).FormatTimeSpan(asSeconds:true, shortForm:false)}, init-proxy time: {initializeFieldTime.FormatTimeSpan(asSeconds: true, shortForm: false)} add to reportModel: {addToreportModelTime.FormatTimeSpan(asSeconds:true, shortForm:false)}", "InitializePreInitProxyInstances");
        }

        void SendProgressMessage(ProgressMessage msg)
        {
            // With no messenger the message is dropped without notice.
            if (_messenger != null)
            {
                _dispatcherHelper.Invoke(() =>
                {
                    _messenger.Send<IProgressMessage>(msg);
                });
            }
        }

        /// <summary>
        /// Returns 0 on success and 1 on a caught failure. Initialized is set only after
        /// InitializeFields returns, so a failed proxy stays uninitialized. The dynamic assignments
        /// are bound at run time: a proxy type without one of these members throws, and that
        /// exception is caught below and counted as a failure.
        /// </summary>
        int InitializeProxyInstance(IRSProxyItem proxy, RSMetaEntity metaEntity, RSEntity entity, ISerializeHelper serializer, IDispatcherHelper dispatcher)
        {
            try
            {
                ((dynamic)proxy)._environment = _environment;
                ((dynamic)proxy)._serializeHelper = serializer;
                ((dynamic)proxy)._dispatcherHelper = dispatcher;
                ((dynamic)proxy)._container = _container;

                proxy.MetaEntity = metaEntity;
                proxy.MetaEntities = _entityDefinitions;
                proxy.DataSource = entity.Source;
                proxy.Model = _model;
                proxy.Python = _python;

                ((dynamic)proxy).InitializeFields(entity, _model);

                proxy.Initialized = true;
            }
            catch(OutOfMemoryException ex)
            {
                _log.UnhandledException("Exiting the application because this could result in a faulty model.", ex, "InitializeProxyInstance");

                // Exit code 8 ends the process here, so this catch never returns a value.
                System.Environment.Exit(8);
            }
            catch (Exception ex)
            {
                // An OutOfMemoryException wrapped one level deep is handled like a direct one. One
                // nested deeper is only logged and counted as a failure.
                if (ex.InnerException is OutOfMemoryException)
                {
                    _log.UnhandledException("Exiting the application because this could result in a faulty model.", ex.InnerException, "InitializeProxyInstance");
                    System.Environment.Exit(8);
                }

                _log.UnhandledException(ex, "InitializeProxyInstance");

                return 1;
            }

            return 0;
        }

        public void Save(IRSProxyItem item)
        {
            // The Python engine is initialized for library items before any delete, insert or
            // update branch runs, whatever state the item is in.
            if (item.EntityTypeID == RSEntityTypes.RSPythonLibrary)
            {
                var pythonHost = _container.Resolve<IPythonHost>();

                pythonHost.InitializePythonEngine();
            }

            if (item.Disabled)
            {
                // The removal event is raised only when DeleteItem reports success.
                if (DeleteItem(item))
                    _eventDispatcher.RaiseEvent(new ItemRemovedEvent() { Item = item });
            }
            else if (item.IsNew)
            {
                SaveNewItem(item);
                _eventDispatcher.RaiseEvent(new ItemAddedEvent() { Item = item });

                // The added event has already fired at this point, so a missing or failing create
                // script does not undo the save.
                if (item.CreateScript != Guid.Empty)
                {
                    // The script item is read dynamically, so it must expose Script.Value. A
                    // missing member throws outside the try below.
                    dynamic scriptItem = _model.GetItem(Guid.Empty, item.CreateScript);

                    if (scriptItem != null && !string.IsNullOrEmpty(scriptItem.Script.Value))
                    {
                        try
                        {
                            var scriptHost = _container.Resolve<IPythonHost>();

                            var scope = scriptHost.CreateEmptyScopeWithEnvironment();

                            // The script sees the saved item as the variable "item" in a fresh
                            // scope.
                            scope.SetVariable("item", item);

                            scriptHost.ExecuteExpression(scriptItem.Script.Value, scope);
                        }
                        catch (Exception ex)
                        {
                            _log.UnhandledException(ex, "Save");
                        }

                    }
                }
            }
            else
            {
                // Fire-and-forget: Save returns before anything is written, and an exception in
                // the task is not observed here. The task saves every pending change in the model,
                // not only this item.
                Task.Factory.StartNew(() =>
                {
                    var changes = _model.GetAllChanges();
    
                    SaveChangeItems(changes);
                });
            }
        }
    }
}
