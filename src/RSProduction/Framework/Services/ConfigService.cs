/*
 * Validates configuration and reads and writes configuration values held in the data model. The
 * constructor registers a fixed list of validators, each given the sections it covers, and
 * validation runs the ones matching the requested sections. Value lookup checks the page's own
 * configuration items first, then the model's operator tools configuration items, then a
 * per-producing-unit override on the item found. Writing only updates an existing key in the model
 * and saves it.
 */
namespace ALNEVIO.RSProduction.Framework.Services
{
    using DataRepositoryShared;
    using ALNEVIO.RSProduction.Framework.Data.Model;
    using ALNEVIO.RSProduction.Framework.UI.Model;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ConfigService : IConfigService
    {
        private readonly IDataModel model;

        private readonly List<IConfigurationValidator> configurationValidators = 
            new List<IConfigurationValidator>();

        public ConfigService(IDataModel model, IEnvironment environment)
        {
            this.model = model;
            // Registration order is the order in which results come back from
            // ValidateConfiguration.
            this.configurationValidators.Add(new MeasurePointExistsValidator(this.model, environment, ConfigurationSections.Global, ConfigurationSections.EquipmentSettings));
            this.configurationValidators.Add(new MeasurePointNameValidator(this.model, environment, ConfigurationSections.Global, ConfigurationSections.EquipmentSettings));
            this.configurationValidators.Add(new InstallationNameValidator(this.model, environment, ConfigurationSections.Global, ConfigurationSections.Installation));
            this.configurationValidators.Add(new InstallationSNIValidator(this.model, environment, ConfigurationSections.Global, ConfigurationSections.Installation));
        }
        #region Public Members

        public IEnumerable<IValidatorResult> ValidateConfiguration(
            params ConfigurationSections[] configurationSections)
        {
            // A call with no sections runs every validator; otherwise a validator runs when its
            // sections share at least one entry with the request.
            var items =
                configurationSections.Length > 0
                    ? this.configurationValidators.Where(x => x.Sections.Overlaps(configurationSections))
                    : this.configurationValidators;

            // Select is lazy, so validators run only when the result is enumerated, and again on
            // each enumeration.
            return items.Select(x => x.IsValid());
        }

        public IEnumerable<IValidatorResult> ValidateConfiguration(
            params IConfigurationValidator[] validators)
        {
            return validators.Select(x => x.IsValid());
        }

        public bool ConfigurationsAreValid(params ConfigurationSections[] configurationSections)
        {
            // All stops at the first invalid result, so later validators are not run; if no
            // validators are selected it returns true.
            return this.ValidateConfiguration(configurationSections).All(x => x.IsValid);
        }

        public bool MissingConfig()
        {
            // Passing no sections checks every registered validator.
            return !this.ConfigurationsAreValid();
        }

        public string GetConfigValue(dynamic page, string key, dynamic producingUnit)
        {
            string result = key;

            dynamic item = null;

            // A null page skips the page-level lookup; a page item, when found, takes precedence
            // over the model's item.
            if (page != null)
            {
                item = ((IEnumerable<dynamic>)page.GetReferenceInfo("Configurations").Items)
                           .FirstOrDefault(c => c.Key == key);
            }
          
            if (item == null)
            {
                item =
                    this.model.GetItems(RSEntityTypes.RSOperatorToolsConfiguration, true)
                        .FirstOrDefault(c => ((dynamic)c).Key == key);
            }

            if (item != null)
            {
                result = item.Value;
                // Overrides without a producing unit are skipped, and a match is by producing unit
                // ID.
                if (producingUnit != null)
                {
                    // We have a producing unit setting. Search

                    dynamic unitOverride =
                            ((IRSProxyItem)item).GetReferenceInfo("Overrides").Items.Cast<dynamic>()
                                .FirstOrDefault(o => o.ProducingUnit != null && o.ProducingUnit.ID == producingUnit.ID);

                    if (unitOverride != null)
                    {
                        return unitOverride.Value;
                    }
                }

                return result;
            }

            // A key found in neither source yields an empty string.
            return "";
        }

        public void SetConfigValue(string key, string value)
        {
            dynamic config =
                model.GetItems(RSEntityTypes.RSOperatorToolsConfiguration, true).FirstOrDefault(c => ((dynamic)c).Key == key);

            // An unknown key is ignored and no new configuration item is created.
            if (config != null)
            {
                config.Value = value;

                model.Save(config);
            }
        }
        #endregion
    }
}
