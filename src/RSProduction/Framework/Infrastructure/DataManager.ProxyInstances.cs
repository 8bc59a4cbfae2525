/*
 * Creates and sets up proxy items for the data model from the entity definitions in
 * _entityDefinitions. CreateEmptyInstance builds one new, unsaved proxy for an entity type and
 * picks its data source from the definition or from a matching save override.
 * InitializeProxyInstances adds already loaded proxies to the model and pairs each one with its
 * entity and definition by ID. It then runs the shared InitializeProxyInstance step on each pair,
 * reports progress and totals the errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Library.DataProxy.Helpers;
using Library.DataRepositoryShared;
using ALNEVIO.RSProduction.Framework.Data;
using ALNEVIO.RSProduction.Framework.Data.Model;
using DataRepositoryShared;
using DataRepositoryShared.Syncronization;
using DataRepositoryShared.Data;
using ALNEVIO.RSProduction.Framework.UI;
using ALNEVIO.RSProduction.Utils.Time;

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    /// <summary>
    /// A Class to build the models out of RSEntities
    /// </summary>
    public partial class DataManager
    {
        #region Class Methods


        public IRSProxyItem CreateEmptyInstance(Guid entityTypeID)
        {
            RSMetaEntity metaEntity;
            // While no definitions are loaded, the method returns null instead of a proxy, so
            // callers must handle null.
            if (_entityDefinitions.Count == 0)
                return null; // wait for entity definitions to load

            DataConverter converter = new DataConverter(_entityDefinitions, _serializeHelper);
            RSEntity entity = converter.ConvertRSMetaItem(_entityDefinitions[entityTypeID].Clone());        // clone so we don't mess the original

            IRSProxyItem proxy = _typeBuilder.CreateInstance(entity);
            if (proxy == null)
                throw new Exception("Unknown type");
            // The definition is looked up by the type of the proxy that was built, so the data
            // source and the statistics check below follow that type.
            metaEntity = _entityDefinitions[proxy.EntityTypeID];

            InitializeProxyInstance(proxy, metaEntity, entity, _serializeHelper, _dispatcherHelper);
            proxy.ID = Guid.NewGuid();
            proxy.DataSource = metaEntity.DataSource;
            // The first EntitySaveOverride item, inherited ones included, whose EntityType matches
            // this definition supplies the data source. If that override has no Component, the
            // definition's data source set above stays.
            dynamic saveOverride = _environment.Model.GetItems(RSEntityTypes.EntitySaveOverride, inherit: true).FirstOrDefault(x =>
            {
                dynamic item = x;
                return item.EntityType != null && item.EntityType.ID == metaEntity.ID;
            });
            if (saveOverride != null && saveOverride.Component != null)
                proxy.DataSource = saveOverride.Component.ID;

            proxy.IsNew = true;
            // Creating a ClientStatistics item is not counted in the item-created statistics.
            if (metaEntity.ID != RSEntityTypes.ClientStatistics)
                _statistics.ItemCreated();
            return proxy;
        }

        /// <summary>
        /// Initialize all the proxy instances at runtime to have proper members and proper styling
        /// </summary>
        /// <param name="proxies"></param>
        /// <param name="entities"></param>
        private void InitializeProxyInstances(IEnumerable<IRSProxyItem> proxies, IEnumerable<RSEntity> entities)
        {
            _log.Debug("Add proxies to model", nameof(InitializeProxyInstances));
            foreach (var p in proxies)
                if (p != null)
                    _model.AddItem(p);

            long errors = 0;
            // initiate member/tabs that couldn't be initiated during LoadProxyInstance step
            DateTime start = DateTime.Now;
            // Both joins are inner joins, so a proxy with no entity of the same ID, or no
            // definition for its type, is left out. It stays in _model but is never initialized or
            // added to the report model. For example, with three proxies and one unknown type,
            // count is 2.
            var joined = proxies.Join(entities,
                p => p.ID,
                e => e.Id,
                (p, e) => new { p, e })
                .Join(_entityDefinitions.Values,
                      a => a.p.EntityTypeID,
                      m => m.ID,
                      (a, m) => new { proxy = a.p, entity = a.e, metaEntity = m }).ToList();

            _log.Debug("Starting init each proxy item", nameof(InitializeProxyInstances));

            int count = joined.Count;

            ProgressMessenger initIndication = new ProgressMessenger(count, "Initializing entities", _messenger);
            // An exception ends the loop at the failing item and later items stay uninitialized.
            // All joined proxies are still added to the report model below.
            try
            {
                foreach (var item in joined)
                {
                    // Each call returns its own error count, and these are summed to pick the log
                    // level at the end.
                    errors += InitializeProxyInstance(item.proxy, item.metaEntity, item.entity, _serializeHelper, _dispatcherHelper);
                    initIndication.IncreaseProgress();
                }
            }
            catch (Exception x)
            {
                _log.UnhandledException(x, nameof(InitializeProxyInstances));
            }

            _model.ReportModel.AddItems(joined.Select(x => x.proxy).ToList());

            if (errors > 0)
                _log.Warning("Total error during model initialization: " + errors + " total time elapsed: " + (DateTime.Now - start).FormatTimeSpan(true, false), nameof(InitializeProxyInstances));
            else
                _log.Debug("Total error during model initialization: " + errors + " total time elapsed: " + (DateTime.Now - start).FormatTimeSpan(true, false), nameof(InitializeProxyInstances));
        }
        #endregion  
    }
}
