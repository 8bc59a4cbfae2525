/*
 * Declares the members every model record exposes besides its dynamic fields: identity and type
 * ids, state flags, meta definitions, the owning model and Python host, and reference handling.
 * RSProxyItem implements it, and the OEE code reads Disabled to drop records.
 */
using System;
using System.Collections.Generic;
using DataRepositoryShared.Syncronization;
using ALNEVIO.RSProduction.Framework.Scripting;

namespace ALNEVIO.RSProduction.Framework.Data.Model
{
    /// <summary>
    /// A record of the model. Its fields are read and written as dynamic members named by the
    /// field captions.
    /// </summary>
    public interface IRSProxyItem
    {
        Guid ID { get; set; }
        Guid EntityTypeID { get; }
        Guid BaseTypeID { get; }
        string Caption { get; }
        bool Disabled { get; set; }
        bool IsNew { get; set; }
        bool Initialized { get; set; }
        string DataSource { get; set; }
        Guid CreateScript { get; set; }
        RSMetaEntity MetaEntity { get; set; }
        Dictionary<Guid, RSMetaEntity> MetaEntities { get; set; }
        IDataModel Model { get; set; }
        IPythonHost Python { get; set; }

        void UpdateReference(RSMetaField field, IRSProxyItem item, ReferenceChangeMode mode);
        IEnumerable<RSReferenceInfo> GetReferences();
        IEnumerable<RSReferenceInfo> GetUncalculatedReferences();
        IEnumerable<RSReferenceInfo> GetUncalculatedSingleReferences();
        RSReferenceInfo GetReferenceInfo(string propertyName);
        /// <summary>
        /// Applies one field change received from another client.
        /// </summary>
        void UpdateWithChanges(ChangeBase change);
    }
}
