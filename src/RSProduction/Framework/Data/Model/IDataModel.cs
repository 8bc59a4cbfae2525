/*
 * Declares the session-wide store of proxy items that the proxies themselves use: RSProxyItem
 * resolves references through GetItem and reports field edits through AddNewChange. Besides
 * lookups it covers creating items, XML import, saving, adding and removing items, and merging
 * changes that come from elsewhere. It also exposes shared services such as the report cache, the
 * data extractor and the type hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DataRepositoryShared.Syncronization;
using Library.DataRepositoryShared.DataPackaging;
using ALNEVIO.RSProduction.Framework.Collections;

namespace ALNEVIO.RSProduction.Framework.Data.Model
{
    /// <summary>
    /// All the records of the installation in this session.
    /// </summary>
    public interface IDataModel
    {
        Tree<string> TypeHierarchy { get; }
        IReportModelCache ReportModel { get; set; }
        DataPackagingService DataPackagingService { get; set; }
        Dictionary<Guid, RSMetaEntity> EmptyTypes { get; }
        IDataExtractor DataExtractor { get; }
        ObservableCollection<Dimension> AllDimensionTypes { get; }

        bool ContainsDefinition(Guid id);
        RSReferenceCollectionBase CreateManyCollection(RSMetaField field);

        IRSProxyItem GetItem(Guid id);
        /// <summary>
        /// Unlike GetItems, inherit defaults to false here.
        /// </summary>
        IRSProxyItem GetItem(Guid type, Guid id, bool inherit = false);
        IRSProxyItem GetItem(string id);
        /// <summary>
        /// Inherit defaults to true, unlike GetItem by type.
        /// </summary>
        IList<IRSProxyItem> GetItems(Guid type, bool inherit = true);
        IList<IRSProxyItem> GetItems(string type, bool inherit = true);
        IList<IRSProxyItem> GetAllItems();
        bool ContainsItem(IRSProxyItem item);
        bool ContainsItem(Guid id);
        bool ContainsItem(string id);

        IRSProxyItem CreateNew(Guid type);
        IRSProxyItem CreateNew(Guid type, Guid script);
        IRSProxyItem CreateNew(string type);

        bool ImportEntitiesFromXML(string xmlData, IEnumerable<IRSProxyItem> parts = null);
        void ImportEntities(IEnumerable<IRSProxyItem> parts, List<IRSProxyItem> proxies);
        List<IRSProxyItem> ResolveEntitiesFromXML(string xmlData, IEnumerable<IRSProxyItem> parts = null);
        bool InsertEntitiesFromXML(string xmlData, Guid entityType);

        void Save(IRSProxyItem item);
        void Save(IEnumerable<IRSProxyItem> items);
        void SaveNewItem(IRSProxyItem item);
        void SaveNewItem(List<IRSProxyItem> items);
        void SaveChangesOnItem(IRSProxyItem item);

        void AddItem(IRSProxyItem item);
        void MergeNewItem(IRSProxyItem item);
        void RemoveItemFromModel(IRSProxyItem item);

        /// <summary>
        /// RSProxyItem.RecordChange calls this for each recorded field edit.
        /// </summary>
        void AddNewChange(ChangeBase change);
        IList<ChangeBase> GetAllChanges();
        bool MergeChange(ChangeBase change);
        void MergeChanges(IEnumerable<ChangeBase> changes);
    }
}
