using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Framework.Services
{
    /// <summary>
    /// A check of the configuration for the sections it belongs to.
    /// </summary>
    public interface IConfigurationValidator
    {
        HashSet<ConfigurationSections> Sections { get; set; }
        IValidatorResult IsValid();
    }
}
