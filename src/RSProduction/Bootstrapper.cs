using System.IO;
using Newtonsoft.Json.Linq;
using Unity;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.Threading;
using ALNEVIO.RSProduction.Framework.Services;
using ALNEVIO.RSProduction.Framework.UI.Data;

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
            dynamic settings = JObject.Parse(File.ReadAllText(_settingsPath));
            var container = new UnityContainer();
            container.RegisterInstance<IUnityContainer>(container);
            container.RegisterInstance(application);

            ILocalDataStore localDataStore = new LocalDataStore();
            container.RegisterInstance(localDataStore);
            container.RegisterSingleton<ILogService, LogService>();
            container.RegisterInstance<ILog>(new Log(container.Resolve<ILogService>().GetLogDirectory(localDataStore)));
            container.RegisterSingleton<IMessenger, Messenger>();
            container.RegisterSingleton<IDispatcherHelper, DispatcherHelper>();
            return container;
        }
    }
}
