using System;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.Model
{
    /// <summary>
    /// A field definition as the translation of field captions sees it.
    /// </summary>
    public interface IRSMetaField
    {
        Guid ID { get; }
        Guid ReferenceEndpointID { get; }
        string Caption { get; }
    }
}
