/*
 * Wraps one record as a DynamicObject. Field values live in _values, keyed by field caption with
 * illegal characters removed. The MetaEntity setter builds the keys, so it must run before
 * InitializeFields or any member access. Reads go through TryGetMember and GetValue. Writes go
 * through TrySetMember and SetValue, which coerce the value, keep the back reference on the
 * referenced item through Relink, Link and Unlink, and record a ChangeBase into Model. Changes
 * from other clients come in through UpdateWithChanges and are written without being recorded.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using Unity;
using DataRepositoryShared;
using DataRepositoryShared.Data;
using DataRepositoryShared.Syncronization;
using Library.DataProxy.Helpers;
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure.Threading;
using ALNEVIO.RSProduction.Framework.Scripting;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Utils;

namespace ALNEVIO.RSProduction.Framework.Data.Model
{
    /// <summary>
    /// The proxy of a record of the model. Its fields are dynamic members named by the field
    /// captions (illegal characters removed); references hold the referenced items of the model.
    /// Setting a field of a saved item records a change for the model to send and keeps the back
    /// reference on the other side; a leading underscore ("_Name") writes the field without either.
    /// Entity methods run their Python body with the item as self.
    /// </summary>
    public class RSProxyItem : DynamicObject, IRSProxyItem
    {
        /// <summary>
        /// Field data types with a known CLR type. Fields of other types are stored as given. Dates
        /// are nullable, so a missing date stays null.
        /// </summary>
        private static readonly Dictionary<Guid, Type> dataTypes = new Dictionary<Guid, Type>
        {
            { RSEntityTypes.TypeString, typeof(string) },
            { RSEntityTypes.TypeInteger, typeof(int) },
            { RSEntityTypes.TypeLong, typeof(long) },
            { RSEntityTypes.TypeDouble, typeof(double) },
            { RSEntityTypes.TypeBoolean, typeof(bool) },
            { RSEntityTypes.TypeDateTime, typeof(DateTime?) },
            { RSEntityTypes.TypeXAMLString, typeof(RSXAMLString) },
            { RSEntityTypes.TypeHTMLString, typeof(RSHTMLString) }
        };

        // Set by the data manager when the item is initialised.
        public IEnvironment _environment;
        /// <summary>
        /// Used by ToFieldValue and RecordChange, so it must be set before fields are read or
        /// changes are recorded.
        /// </summary>
        public ISerializeHelper _serializeHelper;
        public IDispatcherHelper _dispatcherHelper;
        public IUnityContainer _container;

        /// <summary>
        /// Guards _values. Monitor locks are re-entrant, so Unlink can call GetValue while holding
        /// it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        /// <summary>
        /// Keyed by cleaned caption. Two captions that clean to the same name make ToDictionary
        /// throw.
        /// </summary>
        private Dictionary<string, RSMetaField> _fields = new Dictionary<string, RSMetaField>();
        private RSMetaEntity _metaEntity;

        /// <summary>
        /// No fields are read here; that is InitializeFields' job once MetaEntity is set.
        /// </summary>
        public RSProxyItem(RSEntity entity)
        {
            ID = entity.Id;
            EntityTypeID = entity.EntityTypeId;
            BaseTypeID = entity.BaseTypeId;
            Disabled = entity.Disabled;
            DataSource = entity.Source;
        }

        public Guid ID { get; set; }
        public Guid EntityTypeID { get; private set; }
        public Guid BaseTypeID { get; private set; }
        public bool Disabled { get; set; }
        public bool IsNew { get; set; }
        public bool Initialized { get; set; }
        public string DataSource { get; set; }
        public Guid CreateScript { get; set; }
        public Dictionary<Guid, RSMetaEntity> MetaEntities { get; set; }
        public IDataModel Model { get; set; }
        public IPythonHost Python { get; set; }

        public RSMetaEntity MetaEntity
        {
            get { return _metaEntity; }
            set
            {
                _metaEntity = value;
                // A new definition rebuilds the field map but keeps the values already in _values.
                _fields = value.Columns.Values.ToDictionary(c => c.Caption.RemoveIllegalChars());
            }
        }

        /// <summary>
        /// The value of the caption field.
        /// </summary>
        public string Caption
        {
            get
            {
                var captionField = _fields.Values.FirstOrDefault(f => f.IsCaption);
                // The first caption field wins. With none, or a null value, the result is an empty
                // string.
                return captionField == null ? "" : Convert.ToString(GetValue(captionField.Caption.RemoveIllegalChars()), CultureInfo.InvariantCulture) ?? "";
            }
            set
            {
                var captionField = _fields.Values.FirstOrDefault(f => f.IsCaption);
                if (captionField != null)
                    SetValue(captionField.Caption.RemoveIllegalChars(), value, true, !IsNew);
            }
        }

        /// <summary>
        /// Reads the fields of the record (a field the record lacks takes the definition's
        /// default); references are looked up in the model.
        /// </summary>
        public void InitializeFields(RSEntity entity, IDataModel model)
        {
            lock (_lock)
            {
                // Every defined field gets an entry, so TryGetMember finds each one even if the
                // record lacks it.
                foreach (var field in _fields)
                {
                    entity.FieldData.TryGetValue(field.Value.ID, out RSField data);
                    if (field.Value.IsReference)
                    {
                        // Stored data that isn't a List<Guid> is treated as no references.
                        var ids = data?.DataValue as List<Guid> ?? new List<Guid>();
                        if (field.Value.ManyReference)
                        {
                            var collection = new RSReferenceCollectionBase { Owner = this, Field = field.Value };
                            foreach (var id in ids)
                                collection.PrimitiveAdd(model.GetItem(id));
                            // The value is written straight into _values, so loading records no
                            // change.
                            _values[field.Key] = collection;
                        }
                        else
                            _values[field.Key] = ids.Count > 0 ? model.GetItem(ids[0]) : null;
                    }
                    else
                        _values[field.Key] = ToFieldValue(data == null ? field.Value.DefaultValue : data.DataValue, field.Value);
                }
            }
        }

        #region Dynamic members
        public override IEnumerable<string> GetDynamicMemberNames()
        {
            var names = _fields.Keys.ToList();
            if (_metaEntity?.Methods != null)
                names.AddRange(_metaEntity.Methods.Values.Select(m => m.Caption));
            return names;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = null;
            if (!_fields.ContainsKey(binder.Name))
                return false;
            result = GetValue(binder.Name);
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            string name = binder.Name;
            if (_fields.ContainsKey(name))
                SetValue(name, value, true, !IsNew);
            else if (name.StartsWith("_") && _fields.ContainsKey(name.Substring(1)))
                SetValue(name.Substring(1), value, false, false);
            else
                return false;
            return true;
        }

        /// <summary>
        /// Runs an entity method: its body is the body of a Python function with the parameters
        /// (in the order of their position) and self; the function's return value is the result.
        /// </summary>
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = null;
            // The first method whose caption equals the called name exactly.
            var method = _metaEntity?.Methods?.Values.FirstOrDefault(m => m.Caption == binder.Name);
            if (method == null)
                return false;

            // Parameters in Position order. Missing arguments become null, and extra arguments are
            // ignored.
            var parameters = (method.Parameters ?? new Dictionary<Guid, RSMetaMethodParameter>()).Values.OrderBy(p => p.Position).Select(p => p.Caption.RemoveIllegalChars()).ToList();
            var scope = Python.CreateEmptyScopeWithEnvironment();
            scope.SetVariable("self", this);
            for (int i = 0; i < parameters.Count; i++)
                scope.SetVariable(parameters[i], i < args.Length ? args[i] : null);

            // Each body line is indented four spaces under a def whose first statement is pass, so
            // an empty body still parses. Example: "return x*2" becomes "def __method():\n
            // pass\n    return x*2\n__result = __method()".
            string body = string.Join("\n", (method.MethodBody ?? "").Replace("\r", "").Split('\n').Select(l => "    " + l));
            Python.ExecuteExpression("def __method():\n    pass\n" + body + "\n__result = __method()", scope);
            // When the body returns nothing, Python gives None.
            result = scope.GetVariable("__result");
            return true;
        }
        #endregion

        #region References
        public IEnumerable<RSReferenceInfo> GetReferences()
        {
            // Built fresh on each call from the current values. Single references fill Item, many
            // references fill Items.
            return _fields.Where(f => f.Value.IsReference).Select(f => new RSReferenceInfo
            {
                FieldID = f.Value.ID,
                ReferenceDataType = f.Value.DataType,
                IsCalculated = f.Value.IsCalculated,
                IsManyReference = f.Value.ManyReference,
                PropertyName = f.Key,
                Item = f.Value.ManyReference ? null : GetValue(f.Key) as IRSProxyItem,
                Items = f.Value.ManyReference ? GetValue(f.Key) as RSReferenceCollectionBase : null
            }).ToList();
        }

        public IEnumerable<RSReferenceInfo> GetUncalculatedReferences()
        {
            return GetReferences().Where(r => !r.IsCalculated).ToList();
        }

        public IEnumerable<RSReferenceInfo> GetUncalculatedSingleReferences()
        {
            return GetReferences().Where(r => !r.IsCalculated && !r.IsManyReference).ToList();
        }

        public RSReferenceInfo GetReferenceInfo(string propertyName)
        {
            return GetReferences().FirstOrDefault(r => r.PropertyName == propertyName);
        }

        /// <summary>
        /// Sets a single reference that could not be resolved before, with its back reference.
        /// </summary>
        public void UpdateReference(RSMetaField field, IRSProxyItem item, ReferenceChangeMode mode)
        {
            // Relinks the back reference but records no change.
            SetValue(field.Caption.RemoveIllegalChars(), item, false, true);
        }

        /// <summary>
        /// Called by a many reference of this item when an item was added or removed.
        /// </summary>
        internal void ReferenceCollectionChanged(RSMetaField field, List<IRSProxyItem> before, IRSProxyItem added, IRSProxyItem removed)
        {
            // Edits on new items neither relink nor record.
            if (!IsNew)
            {
                Relink(field, removed, added);
                // The old value is the id list before the edit; the new value is the current
                // collection.
                RecordChange(field, before.Select(i => i.ID).ToList(), GetValue(field.Caption.RemoveIllegalChars()));
            }
        }
        #endregion

        /// <summary>
        /// Applies a field change made by another client, with the back references.
        /// </summary>
        public void UpdateWithChanges(ChangeBase change)
        {
            // Changes without a field, or for a field this type lacks, are ignored.
            if (change.FieldID == Guid.Empty || !_metaEntity.Columns.TryGetValue(change.FieldID, out RSMetaField field))
                return;
            string name = field.Caption.RemoveIllegalChars();
            if (!field.IsReference)
                SetValue(name, ToFieldValue(change.NewValue, field), false, false);
            else
            {
                // Ids that are not in the model are dropped.
                var items = (change.NewValue as List<Guid> ?? new List<Guid>()).Select(id => Model.GetItem(id)).Where(i => i != null).ToList();
                if (field.ManyReference)
                    SetValue(name, items, false, true);
                else
                    SetValue(name, items.FirstOrDefault(), false, true);
            }
        }

        private object GetValue(string name)
        {
            lock (_lock)
                return _values.TryGetValue(name, out object value) ? value : null;
        }

        /// <summary>
        /// Writes a field. record: record the change for the model; relink: keep the back
        /// references of the referenced items.
        /// </summary>
        private void SetValue(string name, object value, bool record, bool relink)
        {
            // The dictionary indexer throws for a name that is not a field.
            var field = _fields[name];
            object old = GetValue(name);

            if (field.IsReference && field.ManyReference)
            {
                var collection = old as RSReferenceCollectionBase ?? new RSReferenceCollectionBase { Owner = this, Field = field };
                var before = collection.ToList();
                var after = (value as IEnumerable<IRSProxyItem> ?? Enumerable.Empty<IRSProxyItem>()).ToList();
                // Diffs the old and new items. Example: before {A, B} and after {B, C} remove A
                // and add C, leaving B untouched.
                foreach (var item in before.Except(after))
                {
                    collection.InternalRemove(item);
                    if (relink)
                        Relink(field, item, null);
                }
                foreach (var item in after.Except(before))
                {
                    collection.PrimitiveAdd(item);
                    if (relink)
                        Relink(field, null, item);
                }
                lock (_lock)
                    _values[name] = collection;
                if (record)
                    RecordChange(field, before.Select(i => i.ID).ToList(), collection);
                return;
            }

            // Reference values are stored as given, without type checks.
            object newValue = field.IsReference ? value : Coerce(value, field);
            lock (_lock)
                _values[name] = newValue;
            // Compares by reference; only a real change of target relinks.
            if (field.IsReference && relink && old != newValue)
                Relink(field, old as IRSProxyItem, newValue as IRSProxyItem);
            // Equals compares boxed values, so writing an equal value records nothing.
            if (record && !Equals(old, newValue))
                RecordChange(field, field.IsReference ? ToIds(old) : old, newValue);
        }

        private void RecordChange(RSMetaField field, object oldValue, object newValue)
        {
            // Only initialized, saved, enabled items attached to a model produce changes.
            if (!Initialized || IsNew || Disabled || Model == null)
                return;
            Model.AddNewChange(new ChangeBase
            {
                Id = Guid.NewGuid(),
                ChangeDate = RSDateTime.Now,
                EntityInstanceID = ID,
                EntityTypeID = EntityTypeID,
                FieldID = field.ID,
                NewValue = field.IsReference ? ToIds(newValue) : _serializeHelper.SerializeObject(newValue),
                OldValue = oldValue,
                OldValueSet = true
            });
        }

        /// <summary>
        /// Removes this item from the back reference of the item no longer referenced and adds it
        /// to the back reference of the newly referenced one.
        /// </summary>
        internal void Relink(RSMetaField field, IRSProxyItem removed, IRSProxyItem added)
        {
            // The back-reference field is the target type's column with the field's
            // ReferenceEndpointID. If any of it is missing, nothing happens.
            if (MetaEntities == null || !MetaEntities.TryGetValue(field.DataType, out RSMetaEntity target)
                || !target.Columns.TryGetValue(field.ReferenceEndpointID, out RSMetaField endpoint))
                return;
            (removed as RSProxyItem)?.Unlink(endpoint, this);
            (added as RSProxyItem)?.Link(endpoint, this);
        }

        private void Link(RSMetaField field, IRSProxyItem item)
        {
            string name = field.Caption.RemoveIllegalChars();
            // On the many side, nothing is added when the collection doesn't exist yet.
            if (field.ManyReference)
                (GetValue(name) as RSReferenceCollectionBase)?.PrimitiveAdd(item);
            else
                lock (_lock)
                    _values[name] = item;
        }

        private void Unlink(RSMetaField field, IRSProxyItem item)
        {
            string name = field.Caption.RemoveIllegalChars();
            lock (_lock)
            {
                if (field.ManyReference)
                    (GetValue(name) as RSReferenceCollectionBase)?.InternalRemove(item);
                else if (GetValue(name) == item)
                    _values[name] = null;
            }
        }

        private static List<Guid> ToIds(object value)
        {
            if (value is IEnumerable<IRSProxyItem> items)
                return items.Select(i => i.ID).ToList();
            // A single item gives one id. Null or any other value gives an empty list.
            return value is IRSProxyItem item ? new List<Guid> { item.ID } : new List<Guid>();
        }

        /// <summary>
        /// A stored value (serialized text, or a plain default) as the type of the field.
        /// </summary>
        private object ToFieldValue(object dataValue, RSMetaField field)
        {
            if (!(dataValue is string text))
                return Coerce(dataValue, field);
            dataTypes.TryGetValue(field.DataType, out Type type);
            // Empty text becomes the type default, except in text fields. Example: 0 in an integer
            // field, null in a date field.
            if (text.Length == 0 && type != typeof(string))
                return Coerce(null, field);
            try
            {
                // A field type with no known CLR type is deserialized as object.
                return _serializeHelper.DeserializeObject(text, type ?? typeof(object));
            }
            catch (Exception)
            {
                // Text that fails to deserialize is converted as is; in a text field this keeps
                // the raw text.
                return Coerce(text, field);
            }
        }

        /// <summary>
        /// A value as the type of the field: numbers and text converted (text into an XAML or HTML
        /// value), null as the type's default.
        /// </summary>
        private static object Coerce(object value, RSMetaField field)
        {
            if (!dataTypes.TryGetValue(field.DataType, out Type type))
                return value;
            Type valueType = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null)
                return valueType.IsValueType && type == valueType ? Activator.CreateInstance(type) : null;
            if (valueType.IsInstanceOfType(value))
                return value;
            if (valueType == typeof(string))
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (valueType == typeof(RSXAMLString))
                return new RSXAMLString { Value = Convert.ToString(value, CultureInfo.InvariantCulture) };
            if (valueType == typeof(RSHTMLString))
                return new RSHTMLString { Value = Convert.ToString(value, CultureInfo.InvariantCulture) };
            if (value is IConvertible)
                return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            return value;
        }
    }
}
