/*
 * Declares how product features map to elements of the model: listing features and their elements,
 * adding or removing an element, setting a feature's state, and filtering proxy items. The two
 * IsValid overloads check one item, with or without a given feature. RefreshCaches and
 * RefreshLicensedFeatureCache rebuild cached feature state held by the implementation.
 */
using System;
using System.Collections.Generic;
using ALNEVIO.RSProduction.Framework.Data.Model;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.License
{
    /// <summary>
    /// The product features of the installation and which elements of the model they show.
    /// </summary>
    public interface IProductFeatureHandler
    {
        Guid FeaturePreviewTest { get; set; }

        void EnsureFeatureConfigSettings();
        void RefreshCaches();
        void RefreshLicensedFeatureCache();
        IEnumerable<IProductFeature> GetAllFeatures();
        IProductFeature GetProductFeatureById(Guid id);
        /// <summary>
        /// Filter takes neither feature nor licence; the next two narrow the items by one given
        /// licence or one given feature.
        /// </summary>
        IEnumerable<IRSProxyItem> Filter(IEnumerable<IRSProxyItem> items);
        IEnumerable<IRSProxyItem> FilterByLicense(IEnumerable<IRSProxyItem> items, ILicenseBase license);
        IEnumerable<IRSProxyItem> FilterByProductFeature(IEnumerable<IRSProxyItem> items, IProductFeature feature);
        bool IsValid(IRSProxyItem item, IProductFeature feature);
        bool IsValid(IRSProxyItem item);
        void RemoveElementFromFeature(IProductFeature feature, IRSProxyItem element);
        void AddElementToFeature(IProductFeature feature, IRSProxyItem element);
        void SetFeatureState(IProductFeature obj);
        void UpdateFeature(IProductFeature feature);
        IEnumerable<IRSProxyItem> GetAllElements();
        IEnumerable<IRSProxyItem> GetAllElements(IProductFeature feature);
    }
}
