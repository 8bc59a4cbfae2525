/*
 * Converts proxy items and meta entities into RSEntity objects whose fields are keyed by column
 * ID. Field definitions come from the meta-entity dictionary given to the constructor, looked up
 * by entity type and column. Reference fields hold lists of referenced item IDs, while other
 * values become strings through the injected serializer. The collection methods apply UnBoxRSItem
 * to each input item in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataRepositoryShared.Syncronization;
using DataRepositoryShared.Data;
using ALNEVIO.RSProduction.Framework.Data.Model;
using Library.DataProxy.Helpers;
using ALNEVIO.RSProduction.Utils;
using System.Collections.ObjectModel;

namespace ALNEVIO.RSProduction.Framework.UI
{
    /// <summary>
    /// Class that converts items from Model to the Interface
    /// </summary>
    public class DataConverter
    {
        /// <summary>
        /// Used only for non-reference field values in UnBoxRSItem.
        /// </summary>
        private ISerializeHelper _serializer;

        /// <summary>
        /// The constructor replaces this with the caller's dictionary, keyed by entity type ID.
        /// </summary>
        private Dictionary<Guid, DataRepositoryShared.Syncronization.RSMetaEntity> _emptyTypes = new Dictionary<Guid, DataRepositoryShared.Syncronization.RSMetaEntity>();

        public DataConverter(Dictionary<Guid, RSMetaEntity> emptyTypes,ISerializeHelper serializer)
        {
            _emptyTypes = emptyTypes;
            _serializer = serializer;
        }

        /// <summary>
        /// Output order follows the input; an empty input gives an empty collection.
        /// </summary>
        public ObservableCollection<RSEntity> UnBoxItems(IEnumerable<IRSProxyItem> items)
        {
            ObservableCollection<RSEntity> entities = new ObservableCollection<RSEntity>();
            foreach(var item in items)
            {
                entities.Add(UnBoxRSItem(item));
            }
            return entities;
        }

        public List<RSEntity> UnBoxItemsToList(IEnumerable<IRSProxyItem> items)
        {
            List<RSEntity> entities = new List<RSEntity>();
            foreach (var item in items)
            {
                entities.Add(UnBoxRSItem(item));
            }
            return entities;
        }

        /// <summary>
        /// Builds an empty template entity from a meta entity: Id and EntityTypeId both take the
        /// meta ID, and each column gets its default value.
        /// </summary>
        public RSEntity ConvertRSMetaItem(RSMetaEntity metaItem)
        {
            RSEntity item = new RSEntity()
            {
                BaseTypeId = metaItem.BaseTypeID,
                Disabled = metaItem.Disabled,
                EntityTypeId = metaItem.ID,
                Id = metaItem.ID,
                Source = metaItem.DataSource,
            };
            item.FieldData = new Dictionary<Guid, RSField>();

            foreach (var column in metaItem.Columns)
            {
                item.FieldData.Add(column.Key, ConvertMetaColumn(column.Value));
            }
            return item;
        }

        /// <summary>
        /// Unboxes an item from the RSproxy to RSData
        /// When unboxing from the Proxy the serializer serializes the object so that it can be transfered as a string
        /// </summary>
        public RSEntity UnBoxRSItem(IRSProxyItem proxyItem)
        {
            // The proxy's meta entity decides which columns are visited, but each definition is
            // read from _emptyTypes, so every column must also exist there.
            RSMetaEntity metaEntity = proxyItem.MetaEntity;

            // CreateDate is the conversion time, not a date read from the proxy item.
            RSEntity item = new RSEntity()
            {
                Id = proxyItem.ID,
                BaseTypeId = proxyItem.BaseTypeID,
                EntityTypeId = proxyItem.EntityTypeID,
                Disabled = proxyItem.Disabled,
                Source = proxyItem.DataSource,
                CreateDate = DateTime.Now,
                FieldData = new Dictionary<Guid, RSField>()
            };

            foreach (KeyValuePair<Guid, RSMetaField> columnData in metaEntity.Columns)
            {
                //Get the field data from the meta entity
                RSMetaField metaField = GetMetaColumn(metaEntity.ID, columnData.Key);

                /*Removing illegal characters from all fields, not only to workflowitems but to CALCULATED as well
                 * This should fix issue with Generic ReferenceDataProvider not finding under CALCULATED properties that have '-' in their captions
                 */
                string field = TypeHelper.RemoveIllegalChars(metaField.Caption);

                // Calculated reference fields skip the lookups below and end up with an empty ID
                // list.
                object data = null;

                if (metaField.IsReference)
                {
                    List<Guid> referenceFieldData = new List<Guid>();

                    if (!metaField.IsCalculated)
                    {
                        
                        RSReferenceInfo info = proxyItem.GetReferenceInfo(field);

                        // A many-reference collects the ID of every item in the reference info;
                        // for example, two linked items give a list of two Guids.
                        if (metaField.ManyReference)
                        {

                            foreach (var i in info.Items)
                            {
                                referenceFieldData.Add(i.ID);
                            }
                        }
                        else
                        {
                            // For a single reference, a null referenced item leaves the list
                            // empty.
                            var refitem = proxyItem.GetProperty<IRSProxyItem>(field);

                            if (refitem != null)
                                referenceFieldData.Add(refitem.ID);
                        }
                    }
                    // The list is stored as-is; reference values are never serialized.
                    data = referenceFieldData;
                }
                else if(metaField.IsAction || metaField.IsWorkFlow || metaField.IsCalculated)
                {
                    // Nothing is read from the proxy for these fields; the empty string itself is
                    // what gets serialized.
                    data = "";
                }
                else
                {
                    // Plain fields are read by their cleaned caption, not by column ID.
                    data = proxyItem.GetProperty(field);
                }

                // Reference fields store a List of Guids, and all other fields store the
                // serializer's output.
                item.FieldData.Add(columnData.Key, new RSField()
                {
                    DataValue = metaField.IsReference ? data : _serializer.SerializeObject(data),
                    FieldDefinitionId = columnData.Key,
                    Source = proxyItem.DataSource
                });


            }

            return item;
        }

        /// <summary>
        /// Converts a Meta field to an RS Field
        /// </summary>
        private RSField ConvertMetaColumn(RSMetaField metacol)
        {
            return new RSField()
            {
                FieldDefinitionId = metacol.ID,
                DataValue = metacol.IsReference ? new List<Guid>() : metacol.DefaultValue,
                Source = metacol.Source
            };
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for an unknown entity type.
        /// </summary>
        private RSMetaEntity GetMetaItem(Guid entityTypeID)
        {
            return _emptyTypes[entityTypeID];
        }

        /// <summary>
        /// Two-level lookup that throws KeyNotFoundException if either the entity type or the
        /// column is missing.
        /// </summary>
        public RSMetaField GetMetaColumn(Guid entityTypeID, Guid columnID)
        {
            return _emptyTypes[entityTypeID].Columns[columnID];
        }

    }
}
