/*
 * Declares one licence interface per product, each extending ILicenseBase. The Track, Pulse, Team
 * and Energy licences add measure points and history days, Energy also an API key, and standard
 * support a ticket count; the others add no members and serve only to tell licence types apart.
 */
namespace ALNEVIO.RSProduction.Framework.Infrastructure.License
{
    /// <summary>
    /// AvailableMeasurePoints and DataHistoryDays are declared again in each of the four interfaces
    /// that have them, since no shared interface declares them.
    /// </summary>
    public interface IRSOEETrackLicense : ILicenseBase
    {
        int AvailableMeasurePoints { get; }
        int DataHistoryDays { get; }
    }

    public interface IRSOEEPulseLicense : ILicenseBase
    {
        int AvailableMeasurePoints { get; }
        int DataHistoryDays { get; }
    }

    public interface IRSOEETeamLicense : ILicenseBase
    {
        int AvailableMeasurePoints { get; }
        int DataHistoryDays { get; }
    }

    public interface IRSEnergyLicense : ILicenseBase
    {
        int AvailableMeasurePoints { get; }
        int DataHistoryDays { get; }
        string APIKey { get; }
    }

    public interface IRSStandardSupportLicense : ILicenseBase
    {
        long Tickets { get; }
    }

    public interface IRSActLicense : ILicenseBase
    {
    }

    public interface IRSAndonLicense : ILicenseBase
    {
    }

    public interface IRSCMMSLicense : ILicenseBase
    {
    }

    public interface IRSCustomLicense : ILicenseBase
    {
    }

    public interface IRSWoodEditionLicense : ILicenseBase
    {
    }

    public interface IRSMonitorIntegrationLicense : ILicenseBase
    {
    }

    public interface IRSWebLicense : ILicenseBase
    {
    }
}
