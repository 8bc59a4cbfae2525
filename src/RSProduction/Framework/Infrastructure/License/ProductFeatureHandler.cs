/*
 * Works out which product features are licensed and active, and hides model elements that belong
 * only to features that are not. Feature state is built in three passes over the model's
 * ProductFeature items: preview features, then valid licenses, then saved per-feature settings
 * that override the active flag. From that list, RefreshLicensedFeatureCache builds a map from
 * entity type to the IDs of blocked elements and swaps it in under a write lock. IsValid and the
 * Filter methods read that map under a read lock. Caches are rebuilt when a license is loaded,
 * when the preview item changes, when a feature toggle changes, and when the stored change date
 * differs from the installation's.
 */
namespace ALNEVIO.RSProduction.Framework.Infrastructure.License {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using DataRepositoryShared;
    using Data.Model;
    using UI.Model;
    using Utils;
    using System.Threading;
    using ALNEVIO.RSProduction.Data.Client.Model;
    using ALNEVIO.RSProduction.Framework.Infrastructure.Messages;

    /// <summary>
    /// Registers itself for license-loaded and framework-initialized messages and exposes the most
    /// recently constructed instance through Current.
    /// </summary>
    public sealed class ProductFeatureHandler : IProductFeatureHandler {
        #region Fields and properties
        /// <summary>
        /// Guards only the swap and lookup of elementCache; allFeatures and allElements are
        /// replaced without it.
        /// </summary>
        private readonly ReaderWriterLockSlim locker = new ReaderWriterLockSlim();
        /// <summary>
        /// Serves both as the property name checked on the installation object and as the
        /// persistence variable key.
        /// </summary>
        private const string FEATURECONFIGCHANGED_PROPERTY = "FeatureConfigChanged";
        private ILicenseHandler licenseHandler;
        private IEnvironment environment;
        private IMessenger messenger;
        /// <summary>
        /// ID of a model item whose Features are treated as licensed and active; Guid.Empty means
        /// no preview.
        /// </summary>
        private Guid featurePreviewTest;
        private List<IProductFeature> allFeatures = new List<IProductFeature>();
        private HashSet<Guid> productFeatureElementTypes;
        private List<IRSProxyItem> allElements;
        /// <summary>
        /// Entity type ID to the IDs of blocked elements of that type; types with no entry let all
        /// their items through.
        /// </summary>
        private Dictionary<Guid, HashSet<Guid>> elementCache;
        /// <summary>
        /// Holds the last handler constructed, set on every construction.
        /// </summary>
        public static IProductFeatureHandler Current { get; private set; }
        #endregion Fields and properties
        #region Creation and initialization
        public ProductFeatureHandler(ILicenseHandler licenseHandler, IMessenger messenger, IEnvironment environment) {
            this.licenseHandler = licenseHandler;
            this.environment = environment;
            this.messenger = messenger;
            // Runs before the message registrations so the element type set exists before any
            // refresh can be triggered.
            Initialize();
            Current = this;
            messenger.Register<LicenseLoadedMessage>(this, LicenseLoaded);
            messenger.Register<FrameworkInitialized>(this, FrameworkInitialized);
        }

        private void FrameworkInitialized(FrameworkInitialized msg) {
            try {
                // Only mirrors the installation's date into persistence variables; caches are not
                // rebuilt here.
                if (InstallationSupportFeatures)
                    UpdateFeatureSettingChangeDate(environment.Installation.FeatureConfigChanged);
            } catch (Exception x) {
                environment.Log.UnhandledException(x, "FrameworkInitialized");
            }
        }

        public void EnsureFeatureConfigSettings() {            
            if (InstallationSupportFeatures) {
                // Rebuilds only when the stored value is missing or not equal to the
                // installation's value.
                if (!environment.PersistenceVariables.ContainsKey(FEATURECONFIGCHANGED_PROPERTY) || environment.PersistenceVariables[FEATURECONFIGCHANGED_PROPERTY] != environment.Installation.FeatureConfigChanged) {
                    UpdateFeatureSettingChangeDate(environment.Installation.FeatureConfigChanged);
                    RefreshCaches();
                }
            }
        }

        private void Initialize() {
            // Only elements of these entity types take part in the element list and the
            // blocked-element cache.
            productFeatureElementTypes = new HashSet<Guid>() {
                RSEntityTypes.RSMenuItem,
                RSEntityTypes.OperatorToolsHeaderField,
                RSEntityTypes.RSSystemEvent,
                RSEntityTypes.RSPythonScript,
                RSEntityTypes.RSStreamOperation,
                RSEntityTypes.RSReportView,
                RSEntityTypes.RSScreenComponent,
                RSEntityTypes.MenuSettingItem,
                RSEntityTypes.GeneratedSettingItem,
                RSEntityTypes.SettingCategoryItem,
                RSEntityTypes.SettingMenu
            };
        }

        #endregion Creation and initialization
        #region License caching
        /// <summary>
        /// The licensed-feature cache reads allFeatures, so the feature list must be rebuilt first.
        /// </summary>
        public void RefreshCaches() {
            RefreshProductFeatureList();
            RefreshLicensedFeatureCache();
            RefreshElementCache();
        }

        private void RefreshElementCache() {
            var parts = new HashSet<IRSProxyItem>(environment.Model.GetItems(RSEntityTypes.RSPart).Distinct().Cast<IRSProxyItem>());
            allElements = new List<IRSProxyItem>();
            foreach (var t in productFeatureElementTypes) {
                // Keeps items whose Parts share at least one item with the model's RSPart items;
                // each listed type is read through dynamic and must expose Parts.
                var items = environment.Model.GetItems(t).Cast<dynamic>().Where(x => parts.Intersect((IEnumerable<IRSProxyItem>)x.Parts).Count() > 0).Cast<IRSProxyItem>();                
                // Except keeps allElements free of duplicates when the same item turns up under
                // more than one type.
                var extraElements = items.Except(allElements).ToList();
                allElements.AddRange(extraElements);
            }            
        }

        private void RefreshProductFeatureList() {
            allFeatures.Clear();
            var allFrawFeatures = GetAllRawFeatures();
            // Preview features are marked licensed and active before licenses are applied, so the
            // license pass can still change them.
            if (FeaturePreviewTest != Guid.Empty) {
                dynamic previewFeature = environment.Model.GetItem(FeaturePreviewTest);
                foreach (var feature in previewFeature.Features) {
                    if (allFrawFeatures.ContainsKey(feature.ProductFeature.ID)) {
                        allFrawFeatures[feature.ProductFeature.ID].IsLicensed = true;
                        allFrawFeatures[feature.ProductFeature.ID].IsActive = true;
                    }
                }
            }

            foreach (var fs in GetLicensedFeaturesIDs()) {
                if (allFrawFeatures.ContainsKey(fs)) {
                    allFrawFeatures[fs].IsLicensed = true;
                    // A licensed feature starts active unless it is toggleable. For example, a
                    // licensed add-on with IsToggable set stays inactive until a setting with
                    // IsActive true is found, even if the preview marked it active.
                    allFrawFeatures[fs].IsActive = !allFrawFeatures[fs].IsToggable;
                }
            }

            // Settings override IsActive for any known feature, licensed or not; unlicensed
            // features still fail the IsLicensed test in the cache build.
            foreach (var p in GetFeatureAllSettings()) {
                if (allFrawFeatures.ContainsKey(p.ProductFeature.ID)) {
                    allFrawFeatures[p.ProductFeature.ID].IsActive = p.IsActive;
                }
            }
            allFeatures = new List<IProductFeature>(allFrawFeatures.Values);
        }
        #endregion License caching
        #region Querying
        public IEnumerable<IProductFeature> GetAllFeatures() {
            return allFeatures;
        }

        public IProductFeature GetProductFeatureById(Guid id) {
            return GetAllFeatures().FirstOrDefault(x => x.ID == id);
        }

        private IEnumerable<dynamic> GetFeatureAllSettings() {
            // Settings without a ProductFeature are dropped, so later ProductFeature.ID reads
            // don't fail on them.
            return environment.Model.GetItems(RSEntityTypes.ProductFeatureSetting).Cast<dynamic>().Where(x => x.ProductFeature != null);
        }

        private IEnumerable<Guid> GetLicensedFeaturesIDs() {
            // Only valid licenses count, and Distinct keeps a feature enabled by two licenses from
            // appearing twice.
            return licenseHandler.AllLicenses.Where(l => l.IsValid).SelectMany(x => x.EnablesProductFeatures).Distinct();
        }

        private IEnumerable<ProductFeature> GetAvailableFeatures() {
            return environment.Model.GetItems(RSEntityTypes.ProductFeature).Select(x => new ProductFeature() {
                ID = x.ID,
                Name = x.Caption
            });
        }
        #endregion Querying
        #region Creation data model and repository
        private Dictionary<Guid, ProductFeature> GetAllRawFeatures() {
            var result = new Dictionary<Guid, ProductFeature>();
            foreach (var feature in environment.Model.GetItems(RSEntityTypes.ProductFeature).Cast<dynamic>()) {
                // Dictionary.Add throws if two model items share an ID. A feature is toggleable
                // only when it is also an add-on.
                result.Add(feature.ID, new ProductFeature {
                    ID = feature.ID,
                    Name = feature.Name,
                    Icon = "",
                    Summary = feature.Summary,
                    Description = feature.Description,
                    IsAddon = feature.IsAddOn,
                    IsToggable = feature.IsToggable && feature.IsAddOn
                });
            }
            return result;
        }
        #endregion Creation data model and repository
        #region License event handling
        private void LicenseLoaded(LicenseLoadedMessage obj) => RefreshCaches();
        #endregion License event handling 
        #region Preview mode
        /// <summary>
        /// Setting the value rebuilds every cache at once; assigning Guid.Empty turns preview off.
        /// </summary>
        public Guid FeaturePreviewTest {
            get => featurePreviewTest;
            set {
                featurePreviewTest = value;
                RefreshCaches();
            }
        }
        public void RefreshLicensedFeatureCache() {
            var licensedFeatures = new HashSet<Guid>(allFeatures.Where(x => x.IsLicensed && x.IsActive).Select(x => x.ID));
            Dictionary<Guid, HashSet<Guid>> tmpCache;
            // Preview features are added here as well, so they count even when the toggle rule
            // left them inactive in allFeatures.
            if (FeaturePreviewTest != Guid.Empty) {
                dynamic feature = environment.Model.GetItem(FeaturePreviewTest);
                foreach (var fs in feature.Features)
                    licensedFeatures.Add(fs.ProductFeature.ID);
            }

            tmpCache = new Dictionary<Guid, HashSet<Guid>>();
            foreach (var t in productFeatureElementTypes) {
                var items = environment.Model.GetItems(t).Cast<dynamic>();
                var ids = new HashSet<Guid>();
                // If a type has items and the first one lacks a Features property, the type gets
                // no cache entry and all its items pass; a type with no items gets an empty set.
                // Only the first item is checked.
                if (!(items.Any() && !TypeHelper.PropertyExists(items.First(), "Features"))) {
                    // An item with no features is never blocked. An item is blocked only when none
                    // of its features is licensed and active: with features {A, B} it stays
                    // visible if B is licensed and active, and is blocked if neither is.
                    foreach (var i in items)
                        if (i.Features.Count > 0)
                            if (licensedFeatures.Intersect(((IEnumerable<dynamic>)i.Features).Select(x => x.ID).Cast<Guid>()).Count() == 0)
                                ids.Add(i.ID);
                    tmpCache.Add(t, ids);
                }
            }

            // The map is built outside the lock and swapped in as a whole, so readers see either
            // the old map or the new one.
            locker.EnterWriteLock();
            try {
                elementCache = tmpCache;
            } finally {
                locker.ExitWriteLock();
            }
            // The change message goes out after the new cache is swapped in, so a handler that
            // calls IsValid straight away sees the new cache.
            messenger.Send(new ProductFeatureConfigurationChangedMessage());
        }

        public IEnumerable<IRSProxyItem> Filter(IEnumerable<IRSProxyItem> items) => items.Where(x => IsValid(x));

        private dynamic GetDataContext(IProductFeature feature) {
            return environment.Model.GetItem(feature.ID);
        }

        /// <summary>
        /// Changes and saves the element's Features list without rebuilding caches; the blocked set
        /// changes on the next refresh.
        /// </summary>
        public void RemoveElementFromFeature(IProductFeature feature, IRSProxyItem element) {
            ((dynamic)element).Features.Remove(GetDataContext(feature));
            environment.Model.Save(element);
        }

        public void AddElementToFeature(IProductFeature feature, IRSProxyItem element) {
            ((dynamic)element).Features.Add(GetDataContext(feature));
            environment.Model.Save(element);
        }

        /// <summary>
        /// Collects the items that match each feature the license enables; Distinct drops items
        /// matched by more than one feature.
        /// </summary>
        public IEnumerable<IRSProxyItem> FilterByLicense(IEnumerable<IRSProxyItem> items, ILicenseBase license) {
            List<IRSProxyItem> result = new List<IRSProxyItem>();
            foreach (var r in license.EnablesProductFeatures) {
                var feature = GetProductFeatureById(r);
                result.AddRange(FilterByProductFeature(items, feature));
            }
            return result.Distinct();
        }

        public IEnumerable<IRSProxyItem> FilterByProductFeature(IEnumerable<IRSProxyItem> items, IProductFeature feature) {
            return items.Where(x => IsValid(x, feature));
        }

        /// <summary>
        /// The item must pass the general check, be among the feature's cached elements, and the
        /// feature must be licensed; whether it is active is not checked here.
        /// </summary>
        public bool IsValid(IRSProxyItem item, IProductFeature feature) {
            var all = GetAllElements(feature);
            var result = all.Contains(item);
            return IsValid(item) && result && feature.IsLicensed;
        }

        /// <summary>
        /// Admins with a valid RSWeb license see everything, even a null item. Apart from them,
        /// null is rejected. When there are no licenses and no preview, or before the first cache
        /// build, every item passes.
        /// </summary>
        public bool IsValid(IRSProxyItem item) {
            if (licenseHandler.HasValidRSWebLicense && environment.CurrentUserHasAdminRights)
                return true;
            if (item == null)
                return false;
            if (licenseHandler.AllLicenses.Count() == 0 && FeaturePreviewTest == Guid.Empty)
                return true;
            if (elementCache == null) return true;
            locker.EnterReadLock();
            try {
                // Types with no cache entry pass; otherwise the item passes unless its ID is in
                // the blocked set.
                if (elementCache.ContainsKey(item.EntityTypeID)) {
                    return !(elementCache[item.EntityTypeID].Contains(item.ID));
                }
                return true;
            } finally {
                locker.ExitReadLock();
            }
        }

        /// <summary>
        /// A feature with no saved setting gets one created and saved, with its ProductFeature
        /// linked to the feature's model item.
        /// </summary>
        private dynamic GetOrCreateFeatureSetting(IProductFeature obj) {
            var r = GetFeatureAllSettings().FirstOrDefault(x => x.ProductFeature.ID == obj.ID);
            if (r == null) {
                r = environment.Model.CreateNew(RSEntityTypes.ProductFeatureSetting);
                r.ProductFeature = environment.Model.GetItem(obj.ID);
                environment.Model.Save(r);
            }
            return r;
        }

        public void SetFeatureState(IProductFeature obj) {
            var d = GetOrCreateFeatureSetting(obj);

            // Nothing is saved or refreshed when the state is unchanged; otherwise the date is
            // stamped with the current time and all caches are rebuilt.
            if (d.IsActive != obj.IsActive) {
                d.IsActive = obj.IsActive;
                environment.Model.Save(d);
                UpdateFeatureSettingChangeDate(RSDateTime.Now);
                RefreshCaches();
            }
        }

        private void CreateAndSetPersitanceVariable(string key, object value) {
            if (environment.PersistenceVariables.ContainsKey(key)) {
                environment.PersistenceVariables[key] = value;
            } else {
                environment.PersistenceVariables.Add(key, value);
            }
        }

        /// <summary>
        /// Installations whose object lacks the FeatureConfigChanged property skip all change-date
        /// handling.
        /// </summary>
        private bool InstallationSupportFeatures => TypeHelper.PropertyExist(environment.Installation, FEATURECONFIGCHANGED_PROPERTY);

        private void UpdateFeatureSettingChangeDate(DateTime? changeDate) {
            if (InstallationSupportFeatures) {
                environment.Installation.FeatureConfigChanged = changeDate;
                CreateAndSetPersitanceVariable(FEATURECONFIGCHANGED_PROPERTY, changeDate);
            }
        }

        /// <summary>
        /// Returns the list from the last element refresh; it is null until the first refresh.
        /// </summary>
        public IEnumerable<IRSProxyItem> GetAllElements() => allElements;

        public void UpdateFeature(IProductFeature feature) {
            var d = GetDataContext(feature);
            d.Name = feature.Name;
            d.Summary = feature.Summary;
            d.Description = feature.Description;
            environment.Model.Save(d);
        }

        public IEnumerable<IRSProxyItem> GetAllElements(IProductFeature feature) {
            var org = GetDataContext(feature);
            // Picks elements from the last element refresh whose Features list contains the
            // feature's model item.
            return allElements.Cast<dynamic>().Where(x => x.Features.Contains(org)).Cast<IRSProxyItem>();
        }

        #endregion Preview mode
    }
}
