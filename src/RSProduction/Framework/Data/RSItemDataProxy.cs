/*
 * Builds one proxy class per entity definition at run time and creates instances of it.
 * BuildTypeCache must run first; after that, CreateInstance constructs the class for an entity's
 * type ID and Resolve finds a class by its full name. The classes live in one run-only dynamic
 * module per instance, and each adds only a constructor that passes the entity to the base proxy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using DataRepositoryShared;
using DataRepositoryShared.Data;
using DataRepositoryShared.Syncronization;
using ALNEVIO.RSProduction.Framework.Data.Model;

namespace ALNEVIO.RSProduction.Framework.Data
{
    /// <summary>
    /// The proxy classes of the entity types: one class per definition, named
    /// ALNEVIO.RSProduction.Framework.Data.ProxyTypes.&lt;type id&gt;, derived from the event proxy
    /// when the type descends from RSEventProxyItem and from the data proxy otherwise.
    /// </summary>
    public class RSItemDataProxy : IRSItemDataProxy, ITypeResolver
    {
        public const string ProxyTypeNamespace = "ALNEVIO.RSProduction.Framework.Data.ProxyTypes.";

        private readonly ModuleBuilder _module = AssemblyBuilder
            .DefineDynamicAssembly(new AssemblyName("ALNEVIO.RSProduction.ProxyTypes"), AssemblyBuilderAccess.Run)
            .DefineDynamicModule("ProxyTypes");
        /// <summary>
        /// Built types by entity type ID. An ID is never rebuilt, so a later call keeps the base
        /// type chosen the first time.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Type> _types = new ConcurrentDictionary<Guid, Type>();

        public void BuildTypeCache(List<RSMetaEntity> definitions)
        {
            // Duplicate IDs in one list make ToDictionary throw before any type is defined.
            var byId = definitions.ToDictionary(d => d.ID);
            lock (_module)
            {
                foreach (var definition in definitions.Where(d => !_types.ContainsKey(d.ID)))
                    _types[definition.ID] = DefineType(definition.ID, IsEvent(definition, byId) ? typeof(RSEventProxyItem) : typeof(RSProxyItem));
            }
        }

        public IRSProxyItem CreateInstance(RSEntity entity)
        {
            // Returns null when BuildTypeCache has not seen the type ID.
            return _types.TryGetValue(entity.EntityTypeId, out Type type) ? (IRSProxyItem)Activator.CreateInstance(type, entity) : null;
        }

        public Type Resolve(string typeName)
        {
            // Searches all built types one by one; typeName must be ProxyTypeNamespace followed by
            // the ID in Guid's default hyphenated form.
            return _types.Values.FirstOrDefault(t => t.FullName == typeName);
        }

        /// <summary>
        /// Follows the base types up to a root of the type tree.
        /// </summary>
        private static bool IsEvent(RSMetaEntity definition, Dictionary<Guid, RSMetaEntity> byId)
        {
            var seen = new HashSet<Guid>();
            // Stops at a root whose base is itself, or when an ID repeats in a cycle. For example,
            // with A based on B and B based on RSEventProxyItem, A is checked, then B, which
            // returns true; a base missing from the list gives false.
            while (definition.BaseTypeID != definition.ID && seen.Add(definition.ID))
            {
                if (definition.BaseTypeID == RSEntityTypes.RSEventProxyItem)
                    return true;
                if (!byId.TryGetValue(definition.BaseTypeID, out definition))
                    return false;
            }
            return false;
        }

        private Type DefineType(Guid id, Type baseType)
        {
            var type = _module.DefineType(ProxyTypeNamespace + id, TypeAttributes.Public | TypeAttributes.Class, baseType);
            var constructor = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new[] { typeof(RSEntity) });
            var il = constructor.GetILGenerator();
            // Passes this and the entity on to the base type's public constructor that takes an
            // RSEntity.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Call, baseType.GetConstructor(new[] { typeof(RSEntity) }));
            il.Emit(OpCodes.Ret);
            return type.CreateType();
        }
    }
}
