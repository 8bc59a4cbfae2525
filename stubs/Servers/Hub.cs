// Stand-in for the data hub: it serves the definitions and records of an installation file,
// applies each change it is sent to its copy, relays it to every other client with the hub's
// time, and keeps the ids of deleted records. It answers only from what it holds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.Servers
{
    public class Hub
    {
        private readonly object _lock = new object();
        private readonly JArray _definitions = new JArray();
        private readonly Dictionary<Guid, JObject> _entities = new Dictionary<Guid, JObject>();
        private readonly HashSet<Guid> _deleted = new HashSet<Guid>();
        private readonly Dictionary<Guid, List<JObject>> _clients = new Dictionary<Guid, List<JObject>>();
        private readonly Dictionary<Guid, HashSet<Guid>> _merged = new Dictionary<Guid, HashSet<Guid>>();
        private readonly HashSet<Guid> _saved = new HashSet<Guid>();

        /// <summary>
        /// Reads an installation file: data types, entity types with their fields (field ids are
        /// given or made from "Type.Field"; "Inherits" takes over the fields of another type), and
        /// records with their values by field caption.
        /// </summary>
        public Hub(string installationFile)
        {
            var file = JObject.Parse(File.ReadAllText(installationFile));
            InstallationID = (long)file["InstallationID"];
            var dataTypes = (JObject)file["DataTypes"];
            var types = file["Types"].ToDictionary(t => (string)t["Caption"]);
            var fields = types.Values.ToDictionary(t => t, t => Fields(types, t));

            foreach (var type in types.Values)
            {
                var columns = new JObject();
                foreach (var (declaring, field) in fields[type])
                {
                    string reference = (string)field["Ref"];
                    var column = new JObject
                    {
                        ["ID"] = FieldId(declaring, field),
                        ["Caption"] = field["Caption"],
                        ["DataType"] = reference != null ? types[reference]["ID"] : dataTypes[(string)field["Type"]],
                        ["IsReference"] = reference != null,
                        ["ManyReference"] = (bool?)field["Many"] ?? false,
                        ["IsCalculated"] = (bool?)field["Calculated"] ?? false,
                        ["IsCaption"] = (bool?)field["IsCaption"] ?? false,
                        ["ReferenceEndpointID"] = reference != null && field["Endpoint"] != null
                            ? fields[types[reference]].Where(f => (string)f.Field["Caption"] == (string)field["Endpoint"]).Select(f => FieldId(f.Declaring, f.Field)).First()
                            : Guid.Empty,
                        ["DefaultValue"] = field["Default"]
                    };
                    columns[(string)column["ID"]] = column;
                }
                _definitions.Add(new JObject
                {
                    ["ID"] = type["ID"],
                    ["BaseTypeID"] = type["Base"],
                    ["Caption"] = type["Caption"],
                    ["DataSource"] = "",
                    ["Columns"] = columns
                });
            }

            foreach (JObject record in file["Entities"])
            {
                var type = types[(string)record["Type"]];
                var fieldData = new JObject();
                foreach (var (declaring, field) in fields[type].Where(f => record[(string)f.Field["Caption"]] != null))
                {
                    var value = record[(string)field["Caption"]];
                    bool isReference = field["Ref"] != null;
                    fieldData[FieldId(declaring, field).ToString()] = new JObject
                    {
                        ["FieldDefinitionId"] = FieldId(declaring, field),
                        ["IsReference"] = isReference,
                        ["DataValue"] = isReference ? new JArray(value.Type == JTokenType.Array ? value.Values<string>() : new[] { (string)value }) : Text(value)
                    };
                }
                var id = (Guid)record["ID"];
                _entities[id] = new JObject
                {
                    ["Id"] = id,
                    ["EntityTypeId"] = type["ID"],
                    ["BaseTypeId"] = type["Base"],
                    ["CreateDate"] = DateTime.UtcNow,
                    ["Disabled"] = false,
                    ["Source"] = "",
                    ["FieldData"] = fieldData
                };
            }
        }

        public long InstallationID { get; }

        public JArray Definitions()
        {
            return _definitions;
        }

        /// <summary>
        /// The records; the client is registered and gets every change made after this.
        /// </summary>
        public JArray Model(Guid client)
        {
            lock (_lock)
            {
                _clients[client] = new List<JObject>();
                return new JArray(_entities.Values.Select(e => e.DeepClone()));
            }
        }

        public JArray Deleted()
        {
            lock (_lock)
                return new JArray(_deleted.Select(id => id.ToString()));
        }

        /// <summary>
        /// Applies a change to the copy, stamps it with the hub's time and relays it to the
        /// other clients.
        /// </summary>
        public void Change(JObject change)
        {
            lock (_lock)
            {
                change["ChangeDate"] = DateTime.UtcNow;
                var id = (Guid)change["EntityInstanceID"];
                var entity = change["NewEntity"] as JObject;
                if (entity != null && (bool)entity["Disabled"])
                {
                    _entities.Remove(id);
                    _deleted.Add(id);
                }
                else if (entity != null)
                    _entities[id] = (JObject)entity.DeepClone();
                else if (_entities.TryGetValue(id, out var stored))
                {
                    var newValue = change["NewValue"];
                    stored["FieldData"][(string)change["FieldID"]] = new JObject
                    {
                        ["FieldDefinitionId"] = change["FieldID"],
                        ["IsReference"] = newValue is JArray,
                        ["DataValue"] = newValue?.DeepClone()
                    };
                }

                var source = (Guid)change["SourceClientID"];
                foreach (var client in _clients.Where(c => c.Key != source))
                    client.Value.Add((JObject)change.DeepClone());
            }
        }

        /// <summary>
        /// The changes waiting for a client, or UnknownClient when it has not loaded the model.
        /// </summary>
        public JObject Poll(Guid client)
        {
            lock (_lock)
            {
                var reply = new JObject { ["ServerTime"] = DateTime.UtcNow };
                if (!_clients.TryGetValue(client, out var waiting))
                {
                    reply["UnknownClient"] = true;
                    return reply;
                }
                reply["Changes"] = new JArray(waiting);
                waiting.Clear();
                return reply;
            }
        }

        public void Merged(Guid client, IEnumerable<Guid> changeIds)
        {
            lock (_lock)
            {
                if (!_merged.ContainsKey(client))
                    _merged[client] = new HashSet<Guid>();
                _merged[client].UnionWith(changeIds);
            }
        }

        public void Saved(IEnumerable<Guid> changeIds)
        {
            lock (_lock)
                _saved.UnionWith(changeIds);
        }

        /// <summary>
        /// Whether a client has merged a change, or any client reported it saved.
        /// </summary>
        public bool IsAcknowledged(Guid changeId)
        {
            lock (_lock)
                return _saved.Contains(changeId) || _merged.Values.Any(m => m.Contains(changeId));
        }

        public JObject Record(Guid id)
        {
            lock (_lock)
                return _entities.TryGetValue(id, out var entity) ? (JObject)entity.DeepClone() : null;
        }

        /// <summary>
        /// The fields of a type with the type that declares each: inherited ones first.
        /// </summary>
        private static List<(JToken Declaring, JToken Field)> Fields(Dictionary<string, JToken> types, JToken type)
        {
            var result = type["Inherits"] != null ? Fields(types, types[(string)type["Inherits"]]) : new List<(JToken Declaring, JToken Field)>();
            result.AddRange(type["Fields"].Select(f => (type, f)));
            return result;
        }

        /// <summary>
        /// A plain value as the text a record stores: times as ISO 8601, numbers in the invariant culture.
        /// </summary>
        private static JToken Text(JToken value)
        {
            if (value.Type == JTokenType.Null)
                return value;
            if (value.Type == JTokenType.Date)
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            return Convert.ToString(((JValue)value).Value, CultureInfo.InvariantCulture);
        }

        private static Guid FieldId(JToken type, JToken field)
        {
            if (field["ID"] != null)
                return (Guid)field["ID"];
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes((string)type["Caption"] + "." + (string)field["Caption"])));
        }
    }
}
