using System;

namespace ALNEVIO.RSProduction.Framework.Data.Model
{
    /// <summary>
    /// Finds the proxy class of an entity type by its proxy type name.
    /// </summary>
    public interface ITypeResolver
    {
        Type Resolve(string typeName);
    }
}
