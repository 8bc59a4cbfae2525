using System;
using System.Collections.Generic;
using Unity;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.License;
using ALNEVIO.RSProduction.Framework.Infrastructure.Messages;
using Library.Utils;

namespace ALNEVIO.RSProduction.Framework.UI.Model
{
    /// <summary>
    /// The session of the program: its settings, model, user and state.
    /// </summary>
    public interface IEnvironment
    {
        IUnityContainer Container { get; }
        IDataModel Model { get; }
        ILog Log { get; }
        IClientStatisticService Statistics { get; }
        ExecutionTimeResults ExecutionResults { get; }
        ILicenseHandler LicenseHandler { get; }
        IProductFeatureHandler ProductFeatureHandler { get; }

        /// <summary>
        /// The settings file as a dynamic object.
        /// </summary>
        dynamic Settings { get; }

        /// <summary>
        /// The installation record of the model.
        /// </summary>
        dynamic Installation { get; }

        /// <summary>
        /// The installation's number at the hub.
        /// </summary>
        long InstallationID { get; }

        IRSProxyItem CurrentUser { get; }
        Guid CurrentUserID { get; }
        bool CurrentUserHasAdminRights { get; }
        IRSProxyItem Terminal { get; set; }
        Guid TerminalID { get; }
        Guid StartupModuleID { get; set; }
        bool ShuttingDown { get; set; }
        bool FrameworkInitialized { get; set; }
        FrameworkInitialized FrameworkInitializedMessage { get; set; }
        Dictionary<string, dynamic> PersistenceVariables { get; }
        string LanguageCode { get; }

        void Initialize();
        void GCCollectWithLargeObjectHeapDefragmentation();
        string GetLanguageString(string parameter, bool addIfNew);
    }
}
