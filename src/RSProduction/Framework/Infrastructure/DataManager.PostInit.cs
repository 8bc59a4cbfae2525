/*
 * Handles the store's post-init completion. On success it stamps the finish time on the current
 * startup statistics item and disables all but the user's 50 newest login events. It then saves a
 * new login event that copies those timings, and, unless the store initializes on pre-init, waits
 * for CurrentInit before sending the framework-initialized message. Finally it raises an
 * application-opened event on a background task. On error it logs and schedules an application
 * restart instead.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Unity;
using DataRepositoryShared;
using DataRepositoryShared.Syncronization;
using ALNEVIO.RSProduction.Utils;
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure.Event;

namespace ALNEVIO.RSProduction.Framework.Infrastructure {
    public partial class DataManager {
        private void _store_PostInitLoadCompleteEvent(object sender, PostInitLoadCompleteEventArgs e)
        {
            if (e.Error == null)
            {
                var env = _container.Resolve<IEnvironment>();
                var log = env.Statistics.CurrentItem;
                log.PostInitFinished = RSDateTime.Now;
                // Milliseconds between LoginStarted and PostInitFinished; the cast truncates toward
                // zero.
                int totalStartupDuration = (int)(log.PostInitFinished - log.LoginStarted).TotalMilliseconds;
                // Statistics failures are caught and only logged, so they never stop the
                // initialized message or the background event below.
                try
                {
                    Guid loginEventTypeId = new Guid("b40e4d6d-038a-4f42-a5af-3b3b917d4885");
                    // Both queries are deferred and use dynamic member access, so they run only
                    // when the loop enumerates Except, which also drops duplicate elements.
                    var userEvents = from x in _environment.Model.GetItems(loginEventTypeId, inherit: true)
                                     where ((dynamic)x).User == _environment.CurrentUser
                                     select x;
                    var latestEvents = (from x in userEvents
                                        orderby ((dynamic)x).LoginStarted descending
                                        select x).Take(50);
                    // Example: with 53 matching events the newest 50 stay and the 3 oldest are
                    // disabled and saved; with 50 or fewer nothing is disabled. The new event
                    // created below is not part of this count.
                    var olderEvents = userEvents.Except(latestEvents);
                    foreach (var d in olderEvents)
                    {
                        d.Disabled = true;
                        _environment.Model.Save(d);
                    }
                    // A null result is taken to mean the login event data type is missing, and is
                    // only logged.
                    dynamic userLog = _environment.Model.CreateNew(loginEventTypeId);
                    if (userLog != null)
                    {
                        userLog.User = _environment.CurrentUser;
                        userLog.LoginStarted = log.LoginStarted;
                        userLog.LoginFinished = log.LoginFinished;
                        userLog.PreInitStarted = log.PreInitStarted;
                        userLog.PreInitFinished = log.PreInitFinished;
                        userLog.PostInitStarted = log.PostInitStarted;
                        userLog.PostInitFinished = log.PostInitFinished;
                        userLog.LoadDefinitionsStarted = log.LoadDefinitionsStarted;
                        userLog.LoadDefinitionsFinished = log.LoadDefinitionsFinished;
                        userLog.PreInitPackageCount = log.PreInitPackageCount;
                        userLog.PostInitPackageCount = log.PostInitPackageCount;
                        userLog.InitProxyInstancesStarted = log.InitProxyInstancesStarted;
                        userLog.InitProxyInstancesFinished = log.InitProxyInstancesFinished;
                        userLog.BuildTypeCacheStarted = log.BuildTypeCacheStarted;
                        userLog.BuildTypeCacheFinished = log.BuildTypeCacheFinished;
                        // Client and SyncClientID are written only when the data type defines
                        // them, so type definitions without these properties still work.
                        if (TypeHelper.PropertyExist(userLog, "Client"))
                        {
                            userLog.Client = _environment.Terminal;
                        }
                        if (TypeHelper.PropertyExist(userLog, "SyncClientID"))
                        {
                            // Without a registered RSClient the field is set to Guid.Empty rather
                            // than left unset.
                            if (_environment.Container.IsRegistered<RSClient>())
                            {
                                var client = _environment.Container.Resolve<RSClient>();
                                userLog.SyncClientID = client.ID;
                            }
                            else
                            {
                                userLog.SyncClientID = Guid.Empty;
                            }
                        }
                        // Counts every item in the model at this moment, which enumerates the
                        // whole set.
                        userLog.ItemsCount = _environment.Model.GetAllItems().Count();
                        _environment.Model.Save(userLog);
                    }
                    else
                    {
                        _log.Error("Failed to create login statistics. DataType seems to be missing.", "_store_PostInitLoadCompleteEvent");
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Error saving startup statistics", ex, "_store_PostInitLoadCompleteEvent");
                }
                // When the store does not initialize on pre-init, the handler blocks on
                // CurrentInit, if one exists, before sending the message, so the message never
                // precedes that task's completion.
                if (!(_store.InitializeOnPreInit))
                {
                    if (CurrentInit != null)
                        CurrentInit.Wait();
                    SendFrameworkInitializedMessage();
                }

                // Not awaited: the opened event is raised in the background with the duration
                // captured above, and its failures are logged inside the task.
                Task.Run(() =>
                {
                    try
                    {
                        if (_environment != null && _eventDispatcher != null)
                        {
                            dynamic rsApplicationOpenedEvent = _environment.Model.CreateNew(RSEntityTypes.RSApplicationOpenedEvent);
                            rsApplicationOpenedEvent.MillisecondsToOpen = totalStartupDuration;
                            _eventDispatcher.RaiseEvent(rsApplicationOpenedEvent);
                        }
                    }
                    catch (Exception rex)
                    {
                        _log.Error("Error casting RSApplicationOpenedEvent", rex, "_store_PostInitLoadCompleteEvent");
                    }
                });
            }
            else
            {
                // On a load error no statistics are saved; the application restarts after 10
                // seconds as a non-critical error without a dialog.
                _log.SevereUnhandledException("Error in datamanager PostInit. Restarting application", e.Error, "_store_PostInitLoadCompleteEvent");
                _container.Resolve<IRSProductionApplication>().RestartApplication(isCriticalError: false, delaySeconds: 10, showDialog: false);
            }
        }
    }
}
