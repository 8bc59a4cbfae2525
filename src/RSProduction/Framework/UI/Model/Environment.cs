using System;
using System.Collections.Generic;
using System.Linq;
using Unity;
using DataRepositoryShared;
using DataRepositoryShared.Syncronization;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.License;
using ALNEVIO.RSProduction.Framework.Infrastructure.Messages;
using ALNEVIO.RSProduction.Framework.Services;
using Library.Utils;

namespace ALNEVIO.RSProduction.Framework.UI.Model
{
    /// <summary>
    /// The session of the program. The user is the one the settings name ("User", matched
    /// against the users' captions); the installation is the model's installation record.
    /// </summary>
    public class Environment : IEnvironment
    {
        private IRSProxyItem _currentUser;

        public Environment(IUnityContainer container, dynamic settings)
        {
            Container = container;
            Settings = settings;
            Current = this;
        }

        /// <summary>
        /// The environment of the running program.
        /// </summary>
        public static Environment Current { get; private set; }

        public IUnityContainer Container { get; private set; }
        public dynamic Settings { get; private set; }

        public IDataModel Model
        {
            get { return Container.Resolve<IDataModel>(); }
        }

        public ILog Log
        {
            get { return Container.Resolve<ILog>(); }
        }

        public IClientStatisticService Statistics { get; set; }

        public ExecutionTimeResults ExecutionResults { get; } = new ExecutionTimeResults();

        public ILicenseHandler LicenseHandler
        {
            get { return Container.Resolve<ILicenseHandler>(); }
        }

        public IProductFeatureHandler ProductFeatureHandler
        {
            get { return Container.Resolve<IProductFeatureHandler>(); }
        }

        public dynamic Installation
        {
            get { return Model.GetItems(RSEntityTypes.RSInstallation, true).FirstOrDefault(); }
        }

        public long InstallationID
        {
            get { return Container.Resolve<IDataStore>().InstallationID; }
        }

        public IRSProxyItem CurrentUser
        {
            get
            {
                if (_currentUser == null)
                {
                    string user = (string)Settings.User;
                    _currentUser = Model.GetItems(RSEntityTypes.RSUser, true).FirstOrDefault(u => u.Caption == user);
                }
                return _currentUser;
            }
        }

        public Guid CurrentUserID
        {
            get { return CurrentUser?.ID ?? Guid.Empty; }
        }

        public bool CurrentUserHasAdminRights
        {
            get { return CurrentUserID == RSInstances.RSSuperAdmin; }
        }

        /// <summary>
        /// The terminal record this client runs on; the console program has none.
        /// </summary>
        public IRSProxyItem Terminal { get; set; }

        public Guid TerminalID
        {
            get { return Terminal?.ID ?? Guid.Empty; }
        }

        public Guid StartupModuleID { get; set; }
        public bool ShuttingDown { get; set; }
        public bool FrameworkInitialized { get; set; }
        public FrameworkInitialized FrameworkInitializedMessage { get; set; }

        /// <summary>
        /// When set, changes are kept in the local model and not sent to the hub.
        /// </summary>
        public bool DisableSave { get; set; }

        public Dictionary<string, dynamic> PersistenceVariables { get; } = new Dictionary<string, dynamic>();

        public string LanguageCode
        {
            get { return (string)Container.Resolve<ILocalizationService>().CurrentLanguage?.Code ?? "en-EN"; }
        }

        /// <summary>
        /// Runs once the model is loaded: reads the language strings.
        /// </summary>
        public void Initialize()
        {
            Container.Resolve<ILocalizationService>().Initialize();
        }

        /// <summary>
        /// A full collection that also compacts the large object heap once.
        /// </summary>
        public void GCCollectWithLargeObjectHeapDefragmentation()
        {
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
        }

        public string GetLanguageString(string parameter, bool addIfNew)
        {
            return Container.Resolve<ILocalizationService>().GetLanguageString(parameter, addIfNew);
        }
    }
}
