/*
 * Holds one installation's licenses in a private envelope type, builds a web license from a
 * dynamically typed license record, and turns license key strings into Base64 ciphertext and back
 * through the encryption helpers.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using Library.Utils.Cryptography;
using System.IO.Compression;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.License
{
   public sealed partial class LicenseHandler : ILicenseHandler
    {
       /// <summary>
       /// Groups one slot per product license under an installation number; CustomLicenses starts
       /// as an empty list rather than null.
       /// </summary>
       private class LicenseEnvelope
       {
           public long Installation { get; set; }
           public RSActLicense RSActLicense { get; set; }
           public RSAndonLicense RSAndonLicense { get; set; }
           public RSCMMSLicense RSCMMSLicense { get; set; }
           public RSStandardSupportLicense StandardSupportLicense { get; set; }
           public RSEnergyLicense RSEnergyLicense { get; set; }
           public RSOEETrackLicense RSOEETrackLicense { get; set; }
           public RSOEEPulseLicense RSOEEPulseLicense { get; set; }
           public RSOEETeamLicense RSOEETeamLicense { get; set; }
           public RSOEETeamLicense RSOEELicense { get; set; }
           public RSWoodEditionLicense RSWoodEditionLicense { get; set; }
           public RSMonitorIntegrationLicense RSMonitorIntegrationLicense { get; set; }
           public RSWebLicense RSWebLicense { get; set; }

           public List<RSCustomLicense> CustomLicenses { get; set; } = new List<RSCustomLicense>();
       }

        /// <summary>
        /// Members of the dynamic argument are resolved at run time, so a record missing any of
        /// these members throws a runtime binder exception.
        /// </summary>
        private RSWebLicense BuildRSWebLicense(dynamic license)
        {
          return new RSWebLicense(
              license.Installation.InstallationID,
              license.CreateDate,
              license.ExpireDate,
              license.AgreementNumber,
              license.Name,
              license.Description,
              license.Summary
              , GetFeatures(license)
              
              );
        }

        /// <summary>
        /// Reverses EncryptLicenseKey; invalid Base64 input throws FormatException before any
        /// decryption is attempted.
        /// </summary>
        private string DecryptLicenseKey(string encryptedLicenseString)
        {
            var encryptedBytes = Convert.FromBase64String(encryptedLicenseString);
            return LicenseEncryptionHelpers.Decrypt(encryptedBytes);
        }

        /// <summary>
        /// Base64 turns the encrypted bytes into text that can be stored.
        /// </summary>
        private string EncryptLicenseKey(string licenseString)
        {
            var encryptedBytes = LicenseEncryptionHelpers.Encrypt(licenseString);
            return Convert.ToBase64String(encryptedBytes);
        }
    }
}
