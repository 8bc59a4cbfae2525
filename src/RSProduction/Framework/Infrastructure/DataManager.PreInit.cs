/*
 * Finishes the pre-init load. On success, it injects method definitions and builds the type cache
 * from the entity definitions. It then creates and initializes proxies from the entity list,
 * updates their references and passes them to LoadCallback. On failure, it logs the error and
 * restarts the application. Each step's start and finish times are written to the shared
 * statistics item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALNEVIO.RSProduction.Framework.Data;
using ALNEVIO.RSProduction.Framework.UI.Model;
using Unity;
using Newtonsoft.Json;
using DataRepositoryShared.Syncronization;
using DataRepositoryShared.Data;
using System.Diagnostics;
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework.Data.Model;
using System.Runtime.Serialization.Formatters;
using ALNEVIO.RSProduction.Framework.UI.ViewModel;
using System.Windows;

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    public partial class DataManager
    {
        /// <summary>
        /// The order matters: method definitions are injected before BuildTypeCache, and proxies
        /// are created only after the types exist.
        /// </summary>
        void _store_PreInitLoadCompleteEvent(object sender, DataRepositoryShared.Syncronization.PreInitLoadCompleteEventArgs e)
        {
            if (e.Error == null)
            {

                SendAndLogInformationMessage("Pre init load finished");

                // CurrentItem is dynamic, so the timestamp properties set below are bound at run
                // time.
                dynamic statistics = _container.Resolve<IEnvironment>().Statistics.CurrentItem;

                statistics.PreInitFinished = RSDateTime.Now;

                var stepStarted = RSDateTime.Now;
                InjectMethodDefinitions();

                _log.Debug("InjectMethodDefinitions " + (RSDateTime.Now - stepStarted), "_store_PreInitLoadCompleteEvent");

                statistics.BuildTypeCacheStarted = RSDateTime.Now;

                _typeBuilder.BuildTypeCache(_entityDefinitions.Values.ToList());

                statistics.BuildTypeCacheFinished = RSDateTime.Now;

                _log.Debug("BuildTypeCache " + (statistics.BuildTypeCacheFinished - statistics.BuildTypeCacheStarted).ToString());

                SendAndLogInformationMessage("Types built");

                // This starts as an empty list so that, if proxy creation throws, the reference
                // loop and LoadCallback still run over no items.
                IEnumerable<IRSProxyItem> proxyEntities = new List<IRSProxyItem>();

                Exception error = null;

                try
                {
                    stepStarted = RSDateTime.Now;

                    proxyEntities = CreateProxyInstances(this.entityList.GetList());


                    _log.Debug("CreateProxyInstances " + (RSDateTime.Now - stepStarted), "_store_PreInitLoadCompleteEvent");


                    statistics.InitProxyInstancesStarted = RSDateTime.Now;

                    InitializePreInitProxyInstances(proxyEntities, entityList.GetList());


                    statistics.InitProxyInstancesFinished = RSDateTime.Now;

                    _log.Debug("InitializePreInitProxyInstances " + (statistics.InitProxyInstancesFinished - statistics.InitProxyInstancesStarted).ToString());
                }
                catch (Exception ex)
                {
                    // The exception is not rethrown; it is passed to LoadCallback. By then
                    // references have been updated for any proxies created before the failure.
                    error = ex;
                }

                stepStarted = RSDateTime.Now;
                foreach (var item in proxyEntities)
                {
                    UpdateReferences(item, true, !e.InitializeManyReferences);
                }
                _log.Debug("UpdateReferences " + (RSDateTime.Now - stepStarted), "_store_PreInitLoadCompleteEvent");

                LoadCallback(proxyEntities, error);
                // The list is emptied only after LoadCallback returns, and PreInitIsActive is
                // cleared before post-init timing starts.
                entityList.ClearList();
                PreInitIsActive = false;

                statistics.PostInitStarted = RSDateTime.Now;
            }
            else
            {
                // On error, no types or proxies are built.
                _log.SevereUnhandledException("Error in datamanager PreInit. Restarting application", e.Error);

                _container.Resolve<IRSProductionApplication>().RestartApplication(false, 10);
            }
        }
    }
}
