/*
 * Event argument types for the data store's sync traffic: record packages, the end of the two
 * initial loads with any error, a model reset, single changes, server time, connection state and
 * settings changes. Several carry no data at all. All other values sit in plain settable
 * properties, filled by whoever raises the event.
 */
using System;
using System.Collections.Generic;
using DataRepositoryShared.Data;

namespace DataRepositoryShared.Syncronization
{
    /// <summary>
    /// A package of records; PacketNumber counts from zero.
    /// </summary>
    public class EntityPackageRecievedEventArgs : EventArgs
    {
        public long PacketNumber { get; set; }
        public long NoOfPackets { get; set; }
        public List<RSEntity> RecievedEntities { get; set; }
    }

    public class PreInitLoadCompleteEventArgs : EventArgs
    {
        public Exception Error { get; set; }
        public bool InitializeManyReferences { get; set; }
    }

    public class PostInitLoadCompleteEventArgs : EventArgs
    {
        public Exception Error { get; set; }
    }

    /// <summary>
    /// The hub started over with a new model.
    /// </summary>
    public class DataModelResetEventArgs : EventArgs
    {
    }

    public class ChangeRecievedEventArgs : EventArgs
    {
        public ChangeBase Change { get; set; }
    }

    public class ServerTimeUpdateEventArgs : EventArgs
    {
        public DateTime ServerTime { get; set; }
    }

    /// <summary>
    /// Carries nothing: the event itself is the signal, as with ConnectionLost and SettingsChanged
    /// below.
    /// </summary>
    public class ConnectedEventArgs : EventArgs
    {
    }

    public class ConnectionLostEventArgs : EventArgs
    {
    }

    public class SettingsChangedEventArgs : EventArgs
    {
    }
}
