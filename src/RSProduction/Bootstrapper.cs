/*
 * Reads the JSON settings file and builds one Unity container holding the application, logging,
 * messaging, environment, data store, data proxy, workflow engine, data model and services.
 * Several interfaces are mapped by factory onto one concrete singleton, so they all share that
 * instance. The log and the store are created right here. Registered singletons are created on
 * their first resolve.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Unity;
using DataRepositoryShared.Syncronization;
using Library.DataProxy.Helpers;
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework.Data;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.Event;
using ALNEVIO.RSProduction.Framework.Infrastructure.License;
using ALNEVIO.RSProduction.Framework.Infrastructure.Threading;
using ALNEVIO.RSProduction.Framework.Model;
using ALNEVIO.RSProduction.Framework.Scripting;
using ALNEVIO.RSProduction.Framework.Services;
using ALNEVIO.RSProduction.Framework.UI.Data;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Framework.Workflow;
using ALNEVIO.RSProduction.Framework.Workflow.ComponentModel;

namespace ALNEVIO.RSProduction
{
    /// <summary>
    /// Builds the program's container from the settings file: one registration per class,
    /// singletons where the program expects one instance.
    /// </summary>
    public class Bootstrapper
    {
        private readonly string _settingsPath;

        public Bootstrapper(string settingsPath)
        {
            _settingsPath = settingsPath;
        }

        public IUnityContainer Build(IRSProductionApplication application)
        {
            // The settings are parsed as dynamic so sections can be read by member name. A missing
            // file or invalid JSON throws here, before anything is registered.
            dynamic settings = JObject.Parse(File.ReadAllText(_settingsPath));
            var container = new UnityContainer();
            // Registering the container with itself lets resolved classes take IUnityContainer as
            // a dependency.
            container.RegisterInstance<IUnityContainer>(container);
            container.RegisterInstance(application);

            ILocalDataStore localDataStore = new LocalDataStore();
            container.RegisterInstance(localDataStore);
            container.RegisterSingleton<ILogService, LogService>();
            // Resolving ILogService here creates its singleton at once, so the log directory is
            // taken from the local data store before any other service exists.
            var log = new Log(container.Resolve<ILogService>().GetLogDirectory(localDataStore));
            container.RegisterInstance<ILog>(log);
            container.RegisterSingleton<IMessenger, Messenger>();
            container.RegisterSingleton<IDispatcherHelper, DispatcherHelper>();

            // Registered as both its class and IEnvironment, so either request returns this same
            // object.
            var environment = new Environment(container, settings);
            container.RegisterInstance(environment);
            container.RegisterInstance<IEnvironment>(environment);

            // The DataStore section becomes StoreSettings with the known hubs. InstallationID must
            // convert to long for the explicit cast to succeed.
            var store = new RSClient(((JToken)settings.DataStore).ToObject<StoreSettings>(), (long)settings.DataStore.InstallationID, log);
            container.RegisterInstance(store);
            container.RegisterInstance<IDataStore>(store);

            container.RegisterSingleton<ISerializeHelper, SerializeHelper>();
            container.RegisterSingleton<RSItemDataProxy>();
            // The factory resolves the singleton registered above, so IRSItemDataProxy and
            // ITypeResolver both return the one RSItemDataProxy.
            container.RegisterFactory<IRSItemDataProxy>(c => c.Resolve<RSItemDataProxy>());
            container.RegisterFactory<ITypeResolver>(c => c.Resolve<RSItemDataProxy>());
            container.RegisterSingleton<WorkflowEngine>();
            // Same pattern: IComponentFactory and IExecutor both return the single WorkflowEngine.
            container.RegisterFactory<IComponentFactory>(c => c.Resolve<WorkflowEngine>());
            container.RegisterFactory<IExecutor>(c => c.Resolve<WorkflowEngine>());
            container.RegisterSingleton<IPythonHost, PythonHost>();

            container.RegisterSingleton<DataModel>();
            // IDataModel returns the one DataModel singleton.
            container.RegisterFactory<IDataModel>(c => c.Resolve<DataModel>());
            container.RegisterSingleton<IEventDispatcher, EventDispatcher>();
            container.RegisterSingleton<IClientStatisticService, ClientStatisticService>();
            // Built by hand because the third constructor argument is passed as null. The
            // singleton factory lifetime creates it only once.
            container.RegisterFactory<ILocalizationService>(c => new LocalizationService(c.Resolve<IDataModel>(), c.Resolve<ILog>(), null), FactoryLifetime.Singleton);
            container.RegisterSingleton<ILicenseHandler, LicenseHandler>();
            container.RegisterSingleton<IProductFeatureHandler, ProductFeatureHandler>();
            container.RegisterSingleton<IConfigService, ConfigService>();
            container.RegisterSingleton<ISecurityService, SecurityService>();
            container.RegisterSingleton<IIOMetricServiceClient, IOMetricServiceClient>();
            container.RegisterSingleton<INPSService, NPSService>();
            container.RegisterSingleton<ITimeSeriesService, RemoteTimeDataSeriesService>();
            container.RegisterSingleton<IDataExtractor, DataExtractor>();
            // A plain type registration, so each resolve creates a new calculator and its Data is
            // not shared between callers.
            container.RegisterType<IPowerCalculator, PowerCalculator>();
            // Registered under its class only, so callers must ask for DataManager itself.
            container.RegisterSingleton<DataManager>();
            return container;
        }
    }
}
