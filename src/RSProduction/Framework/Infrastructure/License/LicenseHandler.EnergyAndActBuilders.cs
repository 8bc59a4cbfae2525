/*
 * Maps a dynamically typed license object onto RSEnergyLicense or RSActLicense; both builders pass
 * the same installation, date, agreement, text and GetFeatures values in the same order.
 */
using System.Security;
using System.Security.Cryptography;


using Newtonsoft.Json;


namespace ALNEVIO.RSProduction.Framework.Infrastructure.License
{
    public sealed partial class LicenseHandler : ILicenseHandler
    {
        /// <summary>
        /// Because license is dynamic, each member is bound at runtime, so a missing field throws
        /// only when this runs; energy licenses also take measure points, history days and the API
        /// key.
        /// </summary>
        private RSEnergyLicense BuildRSEnergyLicense(dynamic license)
        {
            return new RSEnergyLicense(
                license.Installation.InstallationID,
                license.CreateDate,
                license.ExpireDate,
                license.AgreementNumber,
                license.Name,
                license.Description,
                license.Installation.Summary,
                this.GetFeatures(license),
                license.AvailableMeasurePoints,
                license.DataHistoryDays,
                license.APIKey
            );
        }

        /// <summary>
        /// Same leading arguments as the energy builder, without its last three values.
        /// </summary>
        private RSActLicense BuildRSActLicense(dynamic license)
        {
            return new RSActLicense(
                license.Installation.InstallationID,
                license.CreateDate,
                license.ExpireDate,
                license.AgreementNumber,
                license.Name,
                license.Description,
                license.Installation.Summary,
                this.GetFeatures(license)
            );
        }
    }
}
