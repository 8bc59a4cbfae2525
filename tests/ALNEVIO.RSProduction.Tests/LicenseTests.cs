/*
 * Tests the license handler and the product feature handler of the one running program shared by
 * the "Program" collection, so every item created here stays in the same data model for later
 * tests. Items are made with CreateNew, named, saved through the model, and then the feature
 * caches are refreshed before anything is checked. Tests that change state other tests read, such
 * as the installation's license key, the feature preview or messenger registrations, put it back
 * in finally blocks. License checks follow a key from empty, through a key the cipher rejects, to
 * a key built from license definitions. Feature checks cover filtering while a preview is active,
 * administration through the model, and copying the installation's feature-config stamp into the
 * persistence variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using DataRepositoryShared;
using Unity;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.License;
using Xunit;

namespace ALNEVIO.RSProduction.Tests
{
    /// <summary>
    /// The collection attribute gives this class the single ProgramFixture instance shared by every
    /// class in "Program", and xunit runs the classes of one collection one after another.
    /// </summary>
    [Collection("Program")]
    public class LicenseTests
    {
        /// <summary>
        /// Type ID passed to CreateNew to make license definition items; ModelTests uses the same
        /// value.
        /// </summary>
        private static readonly Guid TrackLicense = new Guid("d3c2e7c8-676e-4478-9263-49b14c1f0e41");
        private readonly ProgramFixture _program;

        public LicenseTests(ProgramFixture program)
        {
            _program = program;
        }

        private IDataModel Model => _program.Model;
        private IProductFeatureHandler Features => _program.Environment.ProductFeatureHandler;

        /// <summary>
        /// Returns an unsaved item typed as dynamic so tests can set type-specific properties by
        /// name; callers must save it themselves.
        /// </summary>
        private dynamic New(Guid type, string name)
        {
            dynamic item = Model.CreateNew(type);
            item.Name = name;
            return item;
        }

        [Fact]
        public void WithoutAKeyNothingIsLicensed()
        {
            // A separate LicenseHandler with its own recording log lets the test watch what Load
            // logs and sends without going through the environment's handler.
            var log = new RecordingLog();
            var loaded = new List<object>();
            var messenger = _program.Container.Resolve<IMessenger>();
            // The list is the recipient key, so Unregister(loaded) removes only this subscription.
            messenger.Register<LicenseLoadedMessage>(loaded, m => loaded.Add(m));
            var handler = new LicenseHandler(_program.Environment, log, messenger);

            handler.Load();
            // Unregistered straight after Load so messages from later tests never reach this list.
            messenger.Unregister(loaded);

            // The shared installation carries no key here, because the other test that sets one
            // resets it to an empty string; Load then only logs a warning and sends no
            // LicenseLoadedMessage.
            Assert.Contains("Warning: The installation has no license.", log.Entries);
            Assert.Empty(loaded);
            Assert.False(handler.ValidLicenseKeyIsInstalled);
            Assert.Empty(handler.AllLicenses);
            Assert.False(handler.HasValidRSOEELicense || handler.HasValidRSEnergyLicense || handler.HasValidRSWebLicense
                || handler.HasValidRSActLicense || handler.HasValidStandardSupportLicense || handler.HasValidRSCMMSLicense
                || handler.HasValidRSWoodEditionLicense || handler.HasValidRSMonitorIntegrationLicense);
        }

        [Fact]
        public void AKeyIsRefusedByTheCipher()
        {
            var log = new RecordingLog();
            var handler = new LicenseHandler(_program.Environment, log, _program.Container.Resolve<IMessenger>());
            // Four bytes are valid Base64 but not a key the cipher accepts.
            string key = Convert.ToBase64String(new byte[] { 1, 2, 3, 4 });

            // ValidateLicenseKey absorbs the CryptographicException, logs an entry ending in its
            // type name and returns false.
            Assert.False(handler.ValidateLicenseKey(key));
            Assert.Contains(log.Entries, e => e.EndsWith("CryptographicException"));

            dynamic installation = _program.Environment.Installation;
            installation.LicenseKey = key;
            try
            {
                // Load reads the installation's key and, unlike ValidateLicenseKey, lets the
                // exception escape.
                Assert.Throws<CryptographicException>(() => handler.Load());
                Assert.False(handler.ValidLicenseKeyIsInstalled);
            }
            finally
            {
                // Clearing the key keeps later tests on an installation without a license.
                installation.LicenseKey = "";
            }
        }

        [Fact]
        public void AKeyFromTheLicenceDefinitionsIsStoppedByTheCipher()
        {
            var handler = _program.Environment.LicenseHandler;
            dynamic license = New(TrackLicense, "Track");
            // The definition is tied to the shared installation, and its measure point count and
            // enabled feature give the generator content to work with.
            license.Installation = _program.Environment.Installation;
            license.AvailableMeasurePoints = 10;
            dynamic feature = New(RSEntityTypes.ProductFeature, "Reports");
            Model.Save((IRSProxyItem)feature);
            license.EnablesProductFeatures.Add((IRSProxyItem)feature);
            Model.Save((IRSProxyItem)license);

            // With 999 the generator returns an empty string without throwing; with 1001 it gets
            // as far as the cipher, which throws.
            Assert.Equal("", handler.GenerateLicenseKeyFromDefinitions(999));
            Assert.Throws<CryptographicException>(() => handler.GenerateLicenseKeyFromDefinitions(1001));
        }

        /// <summary>
        /// Both IsAddOn and IsToggable follow the one flag, and the feature is saved at once so
        /// elements can reference it.
        /// </summary>
        private IRSProxyItem SavedFeature(string name, bool toggable = false)
        {
            dynamic feature = New(RSEntityTypes.ProductFeature, name);
            feature.IsAddOn = toggable;
            feature.IsToggable = toggable;
            Model.Save((IRSProxyItem)feature);
            return feature;
        }

        /// <summary>
        /// Saves an element of the given type linked to one part and to any number of features,
        /// including none.
        /// </summary>
        private IRSProxyItem SavedElement(Guid type, IRSProxyItem part, params IRSProxyItem[] features)
        {
            dynamic element = New(type, "Element");
            element.Parts.Add(part);
            foreach (var feature in features)
                element.Features.Add(feature);
            Model.Save((IRSProxyItem)element);
            return element;
        }

        [Fact]
        public void ElementsAreVisibleWithoutLicenceAndFilteredByThePreviewedFeatures()
        {
            var part = (IRSProxyItem)New(RSEntityTypes.RSPart, "Part");
            Model.Save(part);
            IRSProxyItem previewed = SavedFeature("Previewed"), other = SavedFeature("Other");
            // Eleven element kinds; each gets one element tied to the previewed feature and one
            // tied to the other, plus one menu item tied to no feature.
            var kinds = new[] { RSEntityTypes.RSMenuItem, RSEntityTypes.OperatorToolsHeaderField, RSEntityTypes.RSSystemEvent, RSEntityTypes.RSPythonScript,
                RSEntityTypes.RSStreamOperation, RSEntityTypes.RSReportView, RSEntityTypes.RSScreenComponent, RSEntityTypes.MenuSettingItem,
                RSEntityTypes.GeneratedSettingItem, RSEntityTypes.SettingCategoryItem, RSEntityTypes.SettingMenu };
            var shown = kinds.Select(k => SavedElement(k, part, previewed)).ToList();
            var hidden = kinds.Select(k => SavedElement(k, part, other)).ToList();
            var plain = SavedElement(RSEntityTypes.RSMenuItem, part);
            // After the refresh and before any preview, every element counts as valid even though
            // neither feature is licensed.
            Features.RefreshCaches();
            Assert.All(shown.Concat(hidden).Append(plain), e => Assert.True(Features.IsValid(e)));

            // A setting that marks the previewed feature active, collected into a preview item
            // that the handler is then pointed at.
            dynamic setting = Model.CreateNew(RSEntityTypes.ProductFeatureSetting);
            setting.ProductFeature = previewed;
            setting.IsActive = true;
            Model.Save((IRSProxyItem)setting);
            dynamic preview = _program.New("ProductFeaturePreview");
            preview.Features.Add((IRSProxyItem)setting);
            Model.Save((IRSProxyItem)preview);
            var messenger = _program.Container.Resolve<IMessenger>();
            var validWhenTold = new List<bool>();
            // The listener checks IsValid while the message is delivered, so the assertion shows
            // the handler has already applied the preview by the time it sends
            // ProductFeatureConfigurationChangedMessage.
            messenger.Register<ProductFeatureConfigurationChangedMessage>(validWhenTold, m => validWhenTold.Add(Features.IsValid(shown[0])));
            try
            {
                // From here on only elements tied to the previewed feature, or to no feature, stay
                // valid.
                Features.FeaturePreviewTest = ((IRSProxyItem)preview).ID;

                Assert.True(validWhenTold.Last());
                Assert.All(shown.Append(plain), e => Assert.True(Features.IsValid(e)));
                Assert.All(hidden, e => Assert.False(Features.IsValid(e)));
                // Filter keeps the valid elements in their input order.
                Assert.Equal(shown.Append(plain), Features.Filter(shown.Concat(hidden).Append(plain)));
                var feature = Features.GetProductFeatureById(previewed.ID);
                Assert.True(feature.IsLicensed && feature.IsActive);
                // FilterByProductFeature keeps only elements tied to the given feature, so the
                // plain element is dropped.
                Assert.Equal(shown, Features.FilterByProductFeature(shown.Concat(hidden).Append(plain), feature));
                // For the feature the preview leaves off, nothing passes, not even the elements
                // tied to it.
                Assert.Empty(Features.FilterByProductFeature(hidden, Features.GetProductFeatureById(other.ID)));
            }
            finally
            {
                // Guid.Empty ends the preview; after that the hidden elements are valid again,
                // while null is never valid.
                Features.FeaturePreviewTest = Guid.Empty;
                messenger.Unregister(validWhenTold);
            }
            Assert.True(Features.IsValid(hidden[0]));
            Assert.False(Features.IsValid(null));
        }

        [Fact]
        public void FeatureAdministrationSavesThroughTheModelAndStampsTheChange()
        {
            var feature = SavedFeature("Energy", true);
            var part = (IRSProxyItem)New(RSEntityTypes.RSPart, "Part");
            Model.Save(part);
            var element = SavedElement(RSEntityTypes.RSReportView, part);
            Features.RefreshCaches();
            var catalogued = (ProductFeature)Features.GetProductFeatureById(feature.ID);
            // A freshly catalogued toggable feature starts neither licensed nor active.
            Assert.True(catalogued.IsToggable && !catalogued.IsLicensed && !catalogued.IsActive);

            catalogued.IsActive = true;
            // SetFeatureState writes the state into the one ProductFeatureSetting item for this
            // feature and stamps FeatureConfigChanged on the installation, and the persistence
            // variables hold the same value.
            Features.SetFeatureState(catalogued);
            dynamic setting = Model.GetItems(RSEntityTypes.ProductFeatureSetting).Cast<dynamic>().Single(s => s.ProductFeature == feature);
            Assert.True((bool)setting.IsActive);
            Assert.True(Features.GetProductFeatureById(feature.ID).IsActive);
            DateTime? stamped = _program.Environment.Installation.FeatureConfigChanged;
            Assert.NotNull(stamped);
            Assert.Equal(stamped, (DateTime?)_program.Environment.PersistenceVariables["FeatureConfigChanged"]);

            Features.AddElementToFeature(catalogued, element);
            Assert.Contains(element, Features.GetAllElements(catalogued));
            Features.RemoveElementFromFeature(catalogued, element);
            Assert.DoesNotContain(element, Features.GetAllElements(catalogued));

            // UpdateFeature writes the catalogue name back as the model item's caption.
            catalogued.Name = "Energy analysis";
            Features.UpdateFeature(catalogued);
            Assert.Equal("Energy analysis", feature.Caption);
        }

        [Fact]
        public void TheFeatureConfigurationFollowsTheInstallation()
        {
            dynamic installation = _program.Environment.Installation;
            var messenger = _program.Container.Resolve<IMessenger>();

            // Handling FrameworkInitialized copies the installation's FeatureConfigChanged into
            // the persistence variables.
            installation.FeatureConfigChanged = new DateTime(2030, 1, 1);
            messenger.Send(new Framework.Infrastructure.Messages.FrameworkInitialized());
            Assert.Equal(new DateTime(2030, 1, 1), (DateTime?)_program.Environment.PersistenceVariables["FeatureConfigChanged"]);

            installation.FeatureConfigChanged = new DateTime(2031, 1, 1);
            // EnsureFeatureConfigSettings performs the same copy on demand, picking up a later
            // stamp.
            Features.EnsureFeatureConfigSettings();
            Assert.Equal(new DateTime(2031, 1, 1), (DateTime?)_program.Environment.PersistenceVariables["FeatureConfigChanged"]);
        }
    }
}
