/*
 * Both builders turn a dynamically typed license object into a typed RSWoodEditionLicense or
 * RSMonitorIntegrationLicense, passing the same fields in the same order with features from
 * GetFeatures.
 */
using System.ComponentModel;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.License
{
	public sealed partial class LicenseHandler : ILicenseHandler
	{
		private RSWoodEditionLicense BuildRSWoodEditionLicense(dynamic license)
		{
			// Members are bound at runtime, so a missing or misnamed field fails here rather than
			// at compile time.
			return new RSWoodEditionLicense(license.Installation.InstallationID, license.CreateDate, license.ExpireDate, license.AgreementNumber, license.Name, license.Description, license.Summary, GetFeatures(license));
		}

		private RSMonitorIntegrationLicense BuildRSMonitorIntegrationLicense(dynamic license)
		{
			return new RSMonitorIntegrationLicense(license.Installation.InstallationID, license.CreateDate, license.ExpireDate, license.AgreementNumber, license.Name, license.Description, license.Summary, GetFeatures(license));
		}
	}
}
