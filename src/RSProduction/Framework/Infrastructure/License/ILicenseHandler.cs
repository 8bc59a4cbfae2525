/*
 * Declares the licence state of the installation: whether a valid licence key is installed, all
 * licences and the custom ones, a validity flag per product, and typed access to each product's
 * licence. Load reads the licences, ValidateLicenseKey checks a key string, and
 * GenerateLicenseKeyFromDefinitions builds a key for an installation number.
 */
using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.License
{
    /// <summary>
    /// The licences of the installation, read from its licence key.
    /// </summary>
    public interface ILicenseHandler
    {
        bool ValidLicenseKeyIsInstalled { get; }
        IEnumerable<ILicenseBase> AllLicenses { get; }
        IEnumerable<IRSCustomLicense> CustomLicenses { get; }
        bool OnlyWebEdition { get; }

        bool HasValidRSOEELicense { get; }
        bool HasValidRSOEETrackLicense { get; }
        bool HasValidRSOEEPulseLicense { get; }
        bool HasValidRSOEETeamLicense { get; }
        bool HasValidStandardSupportLicense { get; }
        bool HasValidRSActLicense { get; }
        bool HasValidRSEnergyLicense { get; }
        bool HasValidRSCMMSLicense { get; }
        bool HasValidRSWoodEditionLicense { get; }
        bool HasValidRSMonitorIntegrationLicense { get; }
        bool HasValidRSWebLicense { get; }

        /// <summary>
        /// The typed accessors give the product-specific data, such as measure points, history days
        /// or support tickets, that the plain ILicenseBase does not carry.
        /// </summary>
        IRSOEETrackLicense RSOEETrackLicense { get; }
        IRSOEEPulseLicense RSOEEPulseLicense { get; }
        IRSOEETeamLicense RSOEETeamLicense { get; }
        IRSStandardSupportLicense StandardSupportLicense { get; }
        IRSActLicense RSActLicense { get; }
        IRSAndonLicense RSAndonLicense { get; }
        IRSCMMSLicense RSCMMSLicense { get; }
        IRSWoodEditionLicense RSWoodEditionLicense { get; }
        IRSMonitorIntegrationLicense RSMonitorIntegrationLicense { get; }
        IRSEnergyLicense RSEnergyLicense { get; }
        IRSWebLicense RSWebLicense { get; }

        void Load();
        /// <summary>
        /// Returns only a bool, so a caller learns whether the key passes but not why it fails.
        /// </summary>
        bool ValidateLicenseKey(string licenseKey);
        /// <summary>
        /// Takes the installation number as a long, the same type as ILicenseBase.Installation.
        /// </summary>
        string GenerateLicenseKeyFromDefinitions(long installationNumber);
    }
}
