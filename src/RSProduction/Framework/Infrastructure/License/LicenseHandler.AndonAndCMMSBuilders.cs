/*
 * Builds Andon and CMMS license objects from one dynamically typed license record; both builders
 * pass the same fields in the same order, with features taken from GetFeatures.
 */
using System.Diagnostics.CodeAnalysis;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.License
{
    public sealed partial class LicenseHandler : ILicenseHandler
    {
        /// <summary>
        /// Members are bound at runtime, so a record lacking any of these members fails only when
        /// this runs.
        /// </summary>
        private RSAndonLicense BuildRSAndonLicense(dynamic license)
        {
            return new RSAndonLicense(
                license.Installation.InstallationID,
                license.CreateDate,
                license.ExpireDate,
                license.AgreementNumber,
                license.Name,
                license.Description,
                license.Summary,
                GetFeatures(license));
        }

        private RSCMMSLicense BuildRSCMMSLicense(dynamic license)
        {
            return new RSCMMSLicense(
                license.Installation.InstallationID,
                license.CreateDate,
                license.ExpireDate,
                license.AgreementNumber,
                license.Name,
                license.Description,
                license.Summary,
                GetFeatures(license));
        }
    }
}
