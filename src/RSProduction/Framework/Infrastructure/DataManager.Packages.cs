/*
 * Handles entity packages raised by the store. While pre-initialization is active, received
 * entities are only collected into entityList and pre-init progress is advanced. Otherwise each
 * package is processed on a background task: its entities become proxies, the proxies are
 * initialized, and each proxy is linked into the reverse-side member of the items it references.
 * CurrentInit holds the latest package task, and each new package waits for it before starting, so
 * packages run one after another in arrival order. Failures are logged per item or per package
 * rather than thrown, and a progress message follows every post-init package.
 */
using ALNEVIO.RSProduction.Framework.Data;
using ALNEVIO.RSProduction.Framework.Data.Model;
using Library.DataRepositoryShared;
using ALNEVIO.RSProduction.Framework.UI.Model;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Unity;
using ALNEVIO.RSProduction.Utils;
using DataRepositoryShared.Data;
using DataRepositoryShared.Syncronization;

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    public partial class DataManager
    {
        /// <summary>
        /// Runs once for each received package. PreInitIsActive decides whether the entities are
        /// buffered or turned into proxies. The statistics item is dynamic, so its counter
        /// properties are resolved at runtime.
        /// </summary>
        private void _store_EntityPackageRecievedEvent(object sender, EntityPackageRecievedEventArgs e)
        {
            if (PreInitIsActive)
            {
                dynamic statistics = _container.Resolve<IEnvironment>().Statistics.CurrentItem;
                statistics.PreInitPackageCount++;                
                // PacketNumber is zero-based, so the last packet gives 1.0. For example, packet 0
                // of 4 gives 0.25 and packet 3 of 4 gives 1.0.
                PreInitProgress.SetProgress((e.PacketNumber + 1f) / (double)e.NoOfPackets);
                // In this phase entities are only accumulated. No proxies are created and no
                // references are wired here.
                entityList.AddItems(e.RecievedEntities);
            }
            else
            {
                dynamic statistics = _container.Resolve<IEnvironment>().Statistics.CurrentItem;
                statistics.PostInitPackageCount++;             
                // The method returns right after queuing the work. It may block first if an
                // earlier package is still running.
                InitializeInstancePackageAsync(e.RecievedEntities, e.PacketNumber, e.NoOfPackets);
            }
        }
               
        private void InitializeInstancePackageAsync(List<RSEntity> list, long packageNumber, long numberOfPackages)
        {
            // Blocks the event thread until the previous package task ends. This keeps packages
            // from being initialized concurrently, which matters because later packages may
            // reference proxies created by earlier ones.
            if (CurrentInit != null)
                CurrentInit.Wait();

            CurrentInit = Task.Factory.StartNew(() => InitializeInstancePackage(list, packageNumber, numberOfPackages));
        }

        private void InitializeInstancePackage(List<RSEntity> list, long packageNumber, long numberOfPackages)
        {
            IEnumerable<IRSProxyItem> proxies = new List<IRSProxyItem>();
            try
            {
                // The order matters: proxies are created, then initialized from the same source
                // entities, and only then are references wired, because UpdateReferences skips
                // proxies that are not Initialized. An exception here abandons the rest of the
                // package, but progress is still reported below.
                proxies = CreateProxyInstances(list);
                InitializeProxyInstances(proxies, list);
                foreach (var proxy in proxies)
                {
                    // initializing=true makes the reverse links use PrimitiveAdd or the underlying
                    // field instead of InternalAdd or the property setter.
                    UpdateReferences(proxy, true, false);
                }
            }
            catch (Exception e)
            {
                _log.UnhandledException(e, "InitializeInstancePackage");
            }

            // This is a separate try block, so a failed package still reports its progress.
            try
            {
                string message = ALNEVIO.RSProduction.Framework.UI.Model.Environment.Current.GetLanguageString("SYSTEM_POSTINIT_LOAD:sv-SE|Laddar in datapaket|en-EN|Loading datapackage", false);
                double percentage = 100;
                // Guards against division by zero. A package count of zero reports 100%.
                if (numberOfPackages > 0)
                {
                    // Example: package 2 of 8 gives 100 * 3 / 8 = 37.5. Math.Round uses banker's
                    // rounding by default, so the result is 38.
                    percentage = Math.Round(100d * (packageNumber + 1d) / numberOfPackages);
                }

                string m = string.Format("{0}: {1}%", message, percentage);
                SendInformationMessage(m);
                // The log entry uses the fixed word "Progress" instead of the localized text sent
                // to the user.
                m = string.Format("{0}: {1}%", "Progress", percentage);
                _log.Information(m, "InitializeInstancePackage");
            }
            catch (Exception e)
            {
                _log.UnhandledException(e, "InitializeInstancePackage");
            }
        }

        /// <summary>
        /// For each reference held by the proxy, this writes the proxy into the opposite member of
        /// the referenced item or items. The endpoint column's caption, stripped of illegal
        /// characters, names that member. If the endpoint column is a many-reference, the proxy is
        /// added to a collection; otherwise it is assigned to a single field or property.
        /// ignoreManyReference=true restricts the work to single references.
        /// </summary>
        private void UpdateReferences(IRSProxyItem proxy, bool initializing = true, bool ignoreManyReference = false)
        {
            if (!proxy.Initialized)
                return;
                        
            if (!ignoreManyReference)
            {
                foreach (RSReferenceInfo refInfo in proxy.GetUncalculatedReferences())
                {
                    try
                    {
                        // IsCalculated is checked again even though the list holds only
                        // uncalculated references. Such references are left untouched.
                        if (refInfo.IsCalculated) continue;
                        // The referenced type must be known in MetaEntities, and the field must
                        // exist on the proxy's own meta entity. Without both, the endpoint column
                        // below cannot be found.
                        if (!proxy.MetaEntities.ContainsKey(refInfo.ReferenceDataType) || !proxy.MetaEntity.Columns.ContainsKey(refInfo.FieldID))
                        {
                            // The cache key is the reference type followed by the entity type id.
                            // The warning is therefore logged once per pair, and other missing
                            // fields for the same pair produce no further warnings.
                            if (!messageCache.ContainsKey(refInfo.ReferenceDataType.ToString() + proxy.EntityTypeID.ToString()))
                            {
                                _log.Warning(string.Format("Trying to set reference that do not exist, can't find {0} in entity definitions. EntityTypeID {1}, ReferenceID {2}", refInfo.ReferenceDataType,proxy.EntityTypeID, refInfo.FieldID), "UpdateReferences");
                                messageCache.Add(refInfo.ReferenceDataType.ToString() + proxy.EntityTypeID.ToString(), true);
                            }
                            continue;
                        }

                        // The proxy's own column for FieldID gives ReferenceEndpointID. That id
                        // selects the column on the referenced type's metadata that describes the
                        // reverse side of the relation.
                        RSMetaField column = proxy.MetaEntities[refInfo.ReferenceDataType].Columns[proxy.MetaEntity.Columns[refInfo.FieldID].ReferenceEndpointID];
                        string captionName = column.Caption.RemoveIllegalChars();

                        // For a many-reference the proxy points at several items, and each one
                        // gets the reverse link.
                        if (refInfo.IsManyReference)
                        {
                            if (refInfo.Items != null)
                            {
                                if (column.ManyReference)
                                {
                                    foreach (IRSProxyItem refItem in refInfo.Items)
                                    {
                                        try
                                        {
                                            RSReferenceCollectionBase collection = refItem.GetProperty<RSReferenceCollectionBase>(captionName);                                          
                                            if (collection != null)
                                            {
                                                // A null collection is silently skipped. The
                                                // initializing flag only chooses which add method is
                                                // called.
                                                if (initializing)
                                                    collection.PrimitiveAdd(proxy);
                                                else
                                                    collection.InternalAdd(proxy);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            _log.UnhandledException(e, "UpdateReferences");
                                        }
                                    }
                                }
                                else
                                {
                                    foreach (IRSProxyItem refItem in refInfo.Items)
                                    {
                                        try
                                        {
                                            // During initialization the backing field named "_"
                                            // plus the caption is written directly; otherwise the
                                            // property setter is used. For a caption "Customer",
                                            // that is the field "_Customer" or the property
                                            // "Customer".
                                            if (initializing)
                                            {
                                                refItem.SetField("_" + captionName, proxy);
                                            }
                                            else
                                            {
                                                refItem.SetProperty(captionName, proxy);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            _log.UnhandledException(e, "UpdateReferences");
                                        }
                                    }
                                }

                            }
                        }
                        else
                        {
                            // Single reference. Unlike the many-reference branch, a non-collection
                            // endpoint here always writes the backing field, whatever the
                            // initializing flag is.
                            if (refInfo.Item != null && !refInfo.IsCalculated)
                            {
                                try
                                {
                                    {
                                        if (column.ManyReference)
                                        {
                                            RSReferenceCollectionBase collection = refInfo.Item.GetProperty<RSReferenceCollectionBase>(captionName);
                                            if (collection != null)
                                            {
                                                if (initializing)
                                                    collection.PrimitiveAdd(proxy);
                                                else
                                                    collection.InternalAdd(proxy);
                                            }
                                        }
                                        else
                                        {
                                            refInfo.Item.SetField("_" + captionName, proxy);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    _log.UnhandledException(e, "UpdateReferences");
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _log.UnhandledException(e, "UpdateReferences");
                    }
                }
            }
            else
            {
                // Single-reference-only mode. Its missing-metadata warning is not deduplicated
                // through messageCache and omits the entity type and field id.
                foreach (RSReferenceInfo refInfo in proxy.GetUncalculatedSingleReferences())
                {
                    try
                    {
                        if (refInfo.IsCalculated) continue;
                        if (!proxy.MetaEntities.ContainsKey(refInfo.ReferenceDataType) || !proxy.MetaEntity.Columns.ContainsKey(refInfo.FieldID))
                        {
                            _log.Warning(string.Format("Trying to set reference that do not exist, can't find {0} in entity definitions.", refInfo.ReferenceDataType), "UpdateReferences");
                            continue;
                        }

                        RSMetaField column = proxy.MetaEntities[refInfo.ReferenceDataType].Columns[proxy.MetaEntity.Columns[refInfo.FieldID].ReferenceEndpointID];
                        string captionName = column.Caption.RemoveIllegalChars();

                        if (refInfo.Item != null && !refInfo.IsCalculated)
                        {
                            try
                            {
                                {
                                    if (column.ManyReference)
                                    {
                                        RSReferenceCollectionBase collection = refInfo.Item.GetProperty<RSReferenceCollectionBase>(captionName);
                                        if (collection != null)
                                        {
                                            if (initializing)
                                                collection.PrimitiveAdd(proxy);
                                            else
                                                collection.InternalAdd(proxy);
                                        }
                                    }
                                    else
                                    {
                                        // As in the single-reference branch above, the backing
                                        // field is written even when initializing is false.
                                        refInfo.Item.SetField("_" + captionName, proxy);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                _log.UnhandledException(e, "UpdateReferences");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _log.UnhandledException(e, "UpdateReferences");
                    }
                }
            }
        }

        /// <summary>
        /// Builds one proxy per entity through the type builder. Null results and entities whose
        /// creation throws are dropped after logging, so the returned list can be shorter than
        /// items.
        /// </summary>
        public IEnumerable<IRSProxyItem> CreateProxyInstances(IEnumerable<RSEntity> items)
        {
            List<IRSProxyItem> instList = new List<IRSProxyItem>();

            foreach (RSEntity item in items)
            {
                try
                {
                    IRSProxyItem inst = _typeBuilder.CreateInstance(item);
                    if (inst != null)
                        instList.Add(inst);
                }
                catch (Exception e)
                {
                    _log.UnhandledException(e, "CreateProxyInstances");
                }
            }
            return instList;
        }
    }
}
