using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace DataRepositoryShared.Syncronization
{
    /// <summary>
    /// The client of the data hub: definitions, the model in packages, changes in both directions
    /// and the hub's time.
    /// </summary>
    public interface IDataStore
    {
        /// <summary>
        /// The id of this client; its own changes carry it as SourceClientID.
        /// </summary>
        Guid ID { get; }
        long InstallationID { get; }
        StoreSettings CurrentSettings { get; }
        bool IsMainHub { get; }

        /// <summary>
        /// True when the framework is initialised after the pre-init packages, false when after
        /// the post-init ones.
        /// </summary>
        bool InitializeOnPreInit { get; }

        /// <summary>
        /// The ids of the records deleted on the hub, with the time they were seen deleted.
        /// </summary>
        ConcurrentDictionary<Guid, DateTime> DeletedItems { get; }

        event EventHandler<EntityPackageRecievedEventArgs> EntityPackageRecievedEvent;
        event EventHandler<PreInitLoadCompleteEventArgs> PreInitLoadCompleteEvent;
        event EventHandler<PostInitLoadCompleteEventArgs> PostInitLoadCompleteEvent;
        event EventHandler<DataModelResetEventArgs> DataModelResetEvent;
        event EventHandler<ChangeRecievedEventArgs> ChangeRecievedEvent;
        event EventHandler<ConnectedEventArgs> ConnectedEvent;
        event EventHandler<ConnectionLostEventArgs> ConnectionLostEvent;
        event EventHandler<SettingsChangedEventArgs> SettingsChangedEvent;
        event EventHandler<ServerTimeUpdateEventArgs> ServerTimeUpdateEvent;

        IEnumerable<RSMetaEntity> GetCurrentDefinitions();

        /// <summary>
        /// Loads the model in the background: the pre-init packages, PreInitLoadComplete, the
        /// post-init packages, PostInitLoadComplete; then the changes of the other clients follow.
        /// </summary>
        void GetCurrentModel(Guid startupModuleId);

        void AddNewChangeDataItem(ChangeBase change);
        void ChangeMergedInModel(Guid changeId);
        void ReportSavedChanges(List<Guid> changeIds);
        void Disconnect();
    }
}
