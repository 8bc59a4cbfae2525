/*
 * Maps a dynamically typed license record to an RSOEEPulseLicense or an RSOEETeamLicense; both
 * builders read the same record members in the same order, with features gathered through
 * GetFeatures.
 */
using System.Runtime.CompilerServices;
using ALNEVIO.RSProduction.Framework.Infrastructure.License;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.License
{
    public sealed partial class LicenseHandler : ILicenseHandler
    {
		 private RSOEEPulseLicense BuildRSOEEPulseLicense(dynamic license)
		{
			// Record members are bound at run time, so a missing member throws here rather than
			// failing at compile time.
			return new RSOEEPulseLicense(
				license.Installation.InstallationID,
				license.CreateDate,
				license.ExpireDate,
				license.AgreementNumber,
				license.Name,
				license.Description,
				license.Summary,
				this.GetFeatures(license),
				license.AvailableMeasurePoints,
				license.DataHistoryDays);
		}

		 private RSOEETeamLicense BuildRSOEETeamLicense(dynamic license)
		{
			return new RSOEETeamLicense(
				license.Installation.InstallationID,
				license.CreateDate,
				license.ExpireDate,
				license.AgreementNumber,
				license.Name,
				license.Description,
				license.Summary,
				this.GetFeatures(license),
				license.AvailableMeasurePoints,
				license.DataHistoryDays);
		}
    }
}
