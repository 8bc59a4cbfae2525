/*
 * Implements the product licences. OEELicenseBase adds measure points and history days to
 * LicenseBase, and the Track, Pulse, Team and Energy licences derive from it, Energy also keeping
 * an API key. The Wood Edition, Monitor Integration, Web and CMMS licences derive straight from
 * LicenseBase. Every constructor passes the common fields on to LicenseBase unchanged, and the
 * properties declared here are get-only, so they are fixed once the licence is built. All classes
 * are internal, so other assemblies reach them only through the public interfaces.
 */
using System;
using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.License
{
    /// <summary>
    /// An OEE licence with the number of measure points and the days of data history it allows.
    /// The parameter names are the licence's JSON property names.
    /// </summary>
    internal abstract class OEELicenseBase : LicenseBase
    {
        /// <summary>
        /// Protected, so only the derived licence classes construct it; the last two parameters are
        /// stored here and the other eight go to LicenseBase.
        /// </summary>
        protected OEELicenseBase(long installation, DateTime? createDate, DateTime? expireDate, string agreementNumber, string name, string description,
            string summary, List<Guid> enablesProductFeatures, int availableMeasurePoints, int dataHistoryDays)
            : base(installation, createDate, expireDate, agreementNumber, name, description, summary, enablesProductFeatures)
        {
            AvailableMeasurePoints = availableMeasurePoints;
            DataHistoryDays = dataHistoryDays;
        }

        /// <summary>
        /// These properties satisfy the same-named members of IRSOEETrackLicense,
        /// IRSOEEPulseLicense, IRSOEETeamLicense and IRSEnergyLicense through inheritance, so the
        /// derived classes need not declare them.
        /// </summary>
        public int AvailableMeasurePoints { get; }
        public int DataHistoryDays { get; }
    }

    /// <summary>
    /// Sealed and empty apart from its constructor: the type itself marks a Track licence, so
    /// callers can tell it apart by testing for IRSOEETrackLicense.
    /// </summary>
    internal sealed class RSOEETrackLicense : OEELicenseBase, IRSOEETrackLicense
    {
        public RSOEETrackLicense(long installation, DateTime? createDate, DateTime? expireDate, string agreementNumber, string name, string description,
            string summary, List<Guid> enablesProductFeatures, int availableMeasurePoints, int dataHistoryDays)
            : base(installation, createDate, expireDate, agreementNumber, name, description, summary, enablesProductFeatures, availableMeasurePoints, dataHistoryDays) { }
    }

    /// <summary>
    /// Same shape as the Track licence; only the type differs.
    /// </summary>
    internal sealed class RSOEEPulseLicense : OEELicenseBase, IRSOEEPulseLicense
    {
        public RSOEEPulseLicense(long installation, DateTime? createDate, DateTime? expireDate, string agreementNumber, string name, string description,
            string summary, List<Guid> enablesProductFeatures, int availableMeasurePoints, int dataHistoryDays)
            : base(installation, createDate, expireDate, agreementNumber, name, description, summary, enablesProductFeatures, availableMeasurePoints, dataHistoryDays) { }
    }

    /// <summary>
    /// Same shape as the Track licence; only the type differs.
    /// </summary>
    internal sealed class RSOEETeamLicense : OEELicenseBase, IRSOEETeamLicense
    {
        public RSOEETeamLicense(long installation, DateTime? createDate, DateTime? expireDate, string agreementNumber, string name, string description,
            string summary, List<Guid> enablesProductFeatures, int availableMeasurePoints, int dataHistoryDays)
            : base(installation, createDate, expireDate, agreementNumber, name, description, summary, enablesProductFeatures, availableMeasurePoints, dataHistoryDays) { }
    }

    /// <summary>
    /// The energy licence also holds the key of the metrics API.
    /// </summary>
    internal sealed class RSEnergyLicense : OEELicenseBase, IRSEnergyLicense
    {
        /// <summary>
        /// Takes the API key as an extra last parameter; the other ten parameters go on exactly as
        /// in the other OEE licences.
        /// </summary>
        public RSEnergyLicense(long installation, DateTime? createDate, DateTime? expireDate, string agreementNumber, string name, string description,
            string summary, List<Guid> enablesProductFeatures, int availableMeasurePoints, int dataHistoryDays, string apiKey)
            : base(installation, createDate, expireDate, agreementNumber, name, description, summary, enablesProductFeatures, availableMeasurePoints, dataHistoryDays)
        {
            APIKey = apiKey;
        }

        public string APIKey { get; }
    }

    /// <summary>
    /// Derives from LicenseBase, not OEELicenseBase, so it carries no measure points or history
    /// days.
    /// </summary>
    internal sealed class RSWoodEditionLicense : LicenseBase, IRSWoodEditionLicense
    {
        public RSWoodEditionLicense(long installation, DateTime? createDate, DateTime? expireDate, string agreementNumber, string name, string description,
            string summary, List<Guid> enablesProductFeatures)
            : base(installation, createDate, expireDate, agreementNumber, name, description, summary, enablesProductFeatures) { }
    }

    internal sealed class RSMonitorIntegrationLicense : LicenseBase, IRSMonitorIntegrationLicense
    {
        public RSMonitorIntegrationLicense(long installation, DateTime? createDate, DateTime? expireDate, string agreementNumber, string name, string description,
            string summary, List<Guid> enablesProductFeatures)
            : base(installation, createDate, expireDate, agreementNumber, name, description, summary, enablesProductFeatures) { }
    }

    internal sealed class RSWebLicense : LicenseBase, IRSWebLicense
    {
        public RSWebLicense(long installation, DateTime? createDate, DateTime? expireDate, string agreementNumber, string name, string description,
            string summary, List<Guid> enablesProductFeatures)
            : base(installation, createDate, expireDate, agreementNumber, name, description, summary, enablesProductFeatures) { }
    }

    /// <summary>
    /// Like the three before it, adds nothing beyond the LicenseBase fields; the type alone marks
    /// the product.
    /// </summary>
    internal sealed class RSCMMSLicense : LicenseBase, IRSCMMSLicense
    {
        public RSCMMSLicense(long installation, DateTime? createDate, DateTime? expireDate, string agreementNumber, string name, string description,
            string summary, List<Guid> enablesProductFeatures)
            : base(installation, createDate, expireDate, agreementNumber, name, description, summary, enablesProductFeatures) { }
    }
}
