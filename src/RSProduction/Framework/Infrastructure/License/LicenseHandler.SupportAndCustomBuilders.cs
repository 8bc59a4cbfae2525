/*
 * Turns a dynamically typed license record into one of two typed license objects, copying its
 * installation ID, dates, agreement number and texts plus the features from GetFeatures; only the
 * standard support variant also receives the record's tickets.
 */
using System.Xml.Serialization;
using System.Windows.Forms;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.License
{
    #region ILicenseHandler

    public sealed partial class LicenseHandler : ILicenseHandler
    {
        private RSStandardSupportLicense BuildStandardLicense(dynamic license)
        {
            // Since license is dynamic, member lookups and the constructor choice bind at run
            // time, so a record missing any member throws here.
            return new RSStandardSupportLicense(
                license.Installation.InstallationID,
                license.CreateDate,
                license.ExpireDate,
                license.AgreementNumber,
                license.Name,
                license.Description,
                license.Summary,
                GetFeatures(license),
                license.Tickets
                );
        }

        private RSCustomLicense BuildCustomLicense(dynamic license)
        {
            // Same mapping as the standard builder, without the tickets argument.
            return new RSCustomLicense(
                license.Installation.InstallationID,
                license.CreateDate,
                license.ExpireDate,
                license.AgreementNumber,
                license.Name,
                license.Description,
                license.Summary,
                GetFeatures(license)
            );
        }
    }

    #endregion
} // ALNEVIO.RSProduction.Framework.Infrastructure.License
