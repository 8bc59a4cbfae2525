/*
 * Declares configuration checks, run either by section or with given validators, plus reading and
 * writing single config values.
 */
using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Framework.Services
{
    /// <summary>
    /// Checks of the configuration and the operator tools' settings.
    /// </summary>
    public interface IConfigService
    {
        /// <summary>
        /// Both overloads take params arrays, so a caller may pass any number of sections or
        /// validators.
        /// </summary>
        IEnumerable<IValidatorResult> ValidateConfiguration(params ConfigurationSections[] configurationSections);
        IEnumerable<IValidatorResult> ValidateConfiguration(params IConfigurationValidator[] validators);
        bool ConfigurationsAreValid(params ConfigurationSections[] configurationSections);
        bool MissingConfig();
        /// <summary>
        /// page and producingUnit are dynamic, so their members are bound only at run time.
        /// </summary>
        string GetConfigValue(dynamic page, string key, dynamic producingUnit);
        void SetConfigValue(string key, string value);
    }
}
