/*
 * Derives installation usage figures from the environment's model, feature handler and license
 * handler. These are scheduled time summed over the past week, the shares of active features, of
 * IoT devices heard from recently and of measure points used against the license limit, and two
 * flags for unexpired custom licenses. Each share is passed to DivisionToPercent as a count and a
 * total.
 */
using ALNEVIO.RSProduction.Framework.Infrastructure.License;
using ALNEVIO.RSProduction.Framework.UI.Model;
using System;
using System.Linq;

namespace ALNEVIO.RSProduction.Framework
{
    public partial class UserIndex
    {

        public double TotalScheduledTime()
        {
            try
            {
                double totalScheduledTime = 0;
                // Producing units hidden from reports are left out; the dynamic casts throw at
                // runtime if a property is missing.
                var resources = environment.Model.GetItems(DataRepositoryShared.RSEntityTypes.RSProducingUnit, true).Cast<dynamic>().Where(x => (bool)!x.HideFromReports);
                foreach (var res in resources)
                {
                    // The window starts at midnight seven days back, so it spans seven days plus
                    // today so far.
                    totalScheduledTime += (double)GetOEE(DateTime.Today.AddDays(-7), DateTime.Now, res).ScheduledDuration_data;
                }
                return totalScheduledTime;
            }
            catch (Exception)
            {
                // Any failure on any unit discards the partial sum and returns 0.
                return 0;
            }

        }
        public double ActivatedFeatures()
        {
            // Only licensed, toggleable features count, in both the numerator and the total.
            var allToggableLicensedFeatures = environment.ProductFeatureHandler.GetAllFeatures().Where(x => x.IsLicensed && x.IsToggable);
            return DivisionToPercent(allToggableLicensedFeatures.Where(x => x.IsActive).Count(), allToggableLicensedFeatures.Count());
        }
        public double IoTDevicesCollectingData()
        {
            // The model-name match is case-insensitive, since the name is lowercased first.
            var iotDevices = environment.Model.GetItems(DataRepositoryShared.RSEntityTypes.RSIOInterface, true).Cast<dynamic>().Where(x => ((string)x.IOInterfaceModel.ToLower()).Contains("rsiot"));

            // A device counts as collecting if its last contact is at or after midnight six days
            // ago.
            return DivisionToPercent(iotDevices.Where(x => x.LastContact >= DateTime.Today.AddDays((-6))).Count(), iotDevices.Count());

        }
        public bool HasCustomAdaptation()
        {
            return environment.LicenseHandler.CustomLicenses.Any(x => x.ExpireDate > DateTime.Now);
        }
        public bool HasCustomIntegration()
        {
            // The Summary match on "Integration" is case-sensitive.
            return environment.LicenseHandler.CustomLicenses.Any(x => x.ExpireDate > DateTime.Now && x.Summary.Contains("Integration"));
        }
        public double ActiveMeasurepoints__OfLicenseMax()
        {
            try
            {
                int actualMeasurepoints = environment.Model.GetItems(DataRepositoryShared.RSEntityTypes.RSProducingUnit, true).Cast<dynamic>().Where(x => (bool)!x.HideFromReports).Count();
                // Track is checked before Team, then Pulse; with none valid the limit stays 0 when
                // divided.
                int licensedMeasurepoints = 0;
                //RSOEE Track
                if (environment.LicenseHandler.HasValidRSOEETrackLicense)
                {
                    licensedMeasurepoints = (int)environment.LicenseHandler.RSOEETrackLicense.AvailableMeasurePoints;
                }
                //RSOEE Team
                else if (environment.LicenseHandler.HasValidRSOEETeamLicense)
                {
                    licensedMeasurepoints = (int)environment.LicenseHandler.RSOEETeamLicense.AvailableMeasurePoints;
                }
                //RSOEE Pulse
                else if (environment.LicenseHandler.HasValidRSOEEPulseLicense)
                {
                    licensedMeasurepoints = (int)environment.LicenseHandler.RSOEEPulseLicense.AvailableMeasurePoints;
                }
                return DivisionToPercent(actualMeasurepoints, licensedMeasurepoints);
            }
            catch (Exception)
            {
                return 0;
            }
        }


    }
}
