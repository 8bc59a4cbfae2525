/*
 * A plain data holder for IProductFeature; every property has a public setter, although the
 * interface exposes them all read-only.
 */
using System;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.License
{
    /// <summary>
    /// Code that holds only the IProductFeature interface cannot change these values without
    /// casting back to this class.
    /// </summary>
    public class ProductFeature : IProductFeature
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public bool IsAddon { get; set; }
        public bool IsToggable { get; set; }
        public bool IsLicensed { get; set; }
        public bool IsActive { get; set; }
    }
}
