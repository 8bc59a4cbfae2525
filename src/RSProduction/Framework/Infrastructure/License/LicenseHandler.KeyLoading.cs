/*
 * Checks and installs license keys: a key is decrypted, read from JSON into a LicenseEnvelope, and
 * accepted only if the envelope's installation number matches. ValidateLicenseKey tests a key
 * without changing any state and turns any failure into false. Load does its work under
 * updateLicenseLock. It clears the current licenses and fills them again from the new envelope.
 * The licenses list ends up with every non-null product license plus all custom licenses, and the
 * custom licenses are also kept in customLicenses.
 */
using System;
using Newtonsoft.Json;
using System.Security.Cryptography;
using Library.DataProxy;
using System.ComponentModel;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.License
{
    public sealed partial class LicenseHandler : ILicenseHandler
    {
        public bool ValidateLicenseKey(string licenseKey)
        {
            try
            {
                // The installation ID is read through dynamic, so a missing member fails at run
                // time and is caught below. An installation mismatch or a bad key also throws and
                // is caught below.
                var licenseEnvelope = LoadLicenseEnvelope(((dynamic)environment.Installation).InstallationID, licenseKey);

                return licenseEnvelope != null;
            }
            catch (Exception ex)
            {
                log.UnhandledException(ex, "ValidateLicenseKey");
            }

            // This line is reached only when an exception was logged. An empty key returns false
            // above, because the envelope is null.
            return false;
        }

        private bool Load(long installationNumber, string licenseKey)
        {
            lock (updateLicenseLock)
            {
                // The flag is reset before the key comparison. Passing the key already held in
                // currentLicenseKey skips the reload and returns false.
                ValidLicenseKeyIsInstalled = false;
                if (currentLicenseKey != licenseKey)
                {
                    // An exception thrown here leaves the lock and the method. The flag stays
                    // false and currentLicenseKey is unchanged.
                    var licenseEnvelope = LoadLicenseEnvelope(installationNumber, licenseKey);
                    if (licenseEnvelope != null)
                    {
                        // The key is stored only after its envelope has passed the installation
                        // check.
                        currentLicenseKey = licenseKey;
                        // Clearing first keeps licenses and customLicenses from keeping entries
                        // from the previous key before they are filled again.
                        ClearCurrentLicenses();
                        SetCurrentLicensesFromEnvelop(licenseEnvelope);
                        ValidLicenseKeyIsInstalled = true;
                    }
                }
            }
            return ValidLicenseKeyIsInstalled;
        }

        private void ClearCurrentLicenses()
        {
            RSActLicense = null;
            StandardSupportLicense = null;
            RSAndonLicense = null;
            RSCMMSLicense = null;
            RSMonitorIntegrationLicense = null;
            RSOEEPulseLicense = null;
            RSOEETeamLicense = null;
            RSOEETrackLicense = null;
            RSWebLicense = null;
            licenses.Clear();
            customLicenses.Clear();
        }

        private void SetCurrentLicensesFromEnvelop(LicenseEnvelope licenseEnvelope)
        {
            StandardSupportLicense = licenseEnvelope.StandardSupportLicense;
            RSActLicense = licenseEnvelope.RSActLicense;
            RSAndonLicense = licenseEnvelope.RSAndonLicense;
            RSCMMSLicense = licenseEnvelope.RSCMMSLicense;
            RSWoodEditionLicense = licenseEnvelope.RSWoodEditionLicense;
            RSMonitorIntegrationLicense = licenseEnvelope.RSMonitorIntegrationLicense;
            RSEnergyLicense = licenseEnvelope.RSEnergyLicense;
            RSOEETrackLicense = licenseEnvelope.RSOEETrackLicense;
            RSOEEPulseLicense = licenseEnvelope.RSOEEPulseLicense;
            // An envelope without RSOEETeamLicense falls back to RSOEELicense for the team slot.
            RSOEETeamLicense = licenseEnvelope.RSOEETeamLicense ?? licenseEnvelope.RSOEELicense;
            RSWebLicense = licenseEnvelope.RSWebLicense;
            // Product licenses are added in this fixed order. Null properties are skipped, so the
            // list holds only the products the envelope grants.
            if (RSOEETrackLicense != null)
                licenses.Add(RSOEETrackLicense);
            if (RSOEEPulseLicense != null)
                licenses.Add(RSOEEPulseLicense);
            if (RSOEETeamLicense != null)
                licenses.Add(RSOEETeamLicense);
            if (RSWebLicense != null)
                licenses.Add(RSWebLicense);

            if (RSActLicense != null)
                licenses.Add(RSActLicense);
            if (RSAndonLicense != null)
                licenses.Add(RSAndonLicense);
            if (RSCMMSLicense != null)
                licenses.Add(RSCMMSLicense);
            if (RSWoodEditionLicense != null)
                licenses.Add(RSWoodEditionLicense);
            if (RSMonitorIntegrationLicense != null)
                licenses.Add(RSMonitorIntegrationLicense);
            if (StandardSupportLicense != null)
                licenses.Add(StandardSupportLicense);
            if (RSEnergyLicense != null)
                licenses.Add(RSEnergyLicense);

            // Each custom license is added to both lists, so licenses holds every license.
            foreach (var item in licenseEnvelope.CustomLicenses)
            {
                customLicenses.Add(item);
                licenses.Add(item);
            }

        }

        private LicenseEnvelope LoadLicenseEnvelope(long installationNumber, string licenseKey)
        {
            // A null or empty key is logged as a warning and gives null rather than an exception.
            if (string.IsNullOrEmpty(licenseKey))
            {
                log.Warning("The installation has no license.", "LoadLicenseEnvelope");
                return null;
            }
            log.Information("loading license", "LoadLicenseEnvelope");
            var licenseEnvelopeString = DecryptLicenseKey(licenseKey);
            var licenseEnvelope = JsonConvert.DeserializeObject<LicenseEnvelope>(licenseEnvelopeString);
            // A null deserialization result and a wrong installation number both throw, so callers
            // get either a matching envelope or an exception.
            if (licenseEnvelope == null || licenseEnvelope.Installation != installationNumber)
                throw new LicenseException(GetType(), this, "The license is not valid for this installation.");
            return licenseEnvelope;
        }
    }
}
