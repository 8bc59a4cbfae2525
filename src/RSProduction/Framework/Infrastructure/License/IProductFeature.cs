using System;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.License
{
    /// <summary>
    /// A product feature: whether a licence enables it and whether it is switched on.
    /// </summary>
    public interface IProductFeature
    {
        Guid ID { get; }
        string Name { get; }
        string Icon { get; }
        string Summary { get; }
        string Description { get; }
        bool IsAddon { get; }
        bool IsToggable { get; }
        bool IsLicensed { get; }
        bool IsActive { get; }
    }
}
