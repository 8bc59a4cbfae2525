/*
 * Collects usage metrics for the current installation into one keyed dictionary and writes them as
 * time-series points to InfluxDB. GetAllIndexData calls each metric method in turn, then merges in
 * string entries from BeyondOEE and numeric entries from DataHealth. SendDataToInflux takes that
 * dictionary and turns each value into a number tagged with the installation ID, branching on
 * whether the value is a bool, a string or something else.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataRepositoryShared;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Framework.Services;

namespace ALNEVIO.RSProduction.Framework {
    public partial class UserIndex {
        /// <summary>
        /// Supplies the model queried for producing units, the UsageIndex connection settings and
        /// the installation ID used as a tag.
        /// </summary>
        private IEnvironment environment;
        private HashSet<Guid> excludedUsers; //Users with time-controlled access
        /// <summary>
        /// The excluded-user set is filled here once, so it is fixed for the life of the instance.
        /// </summary>
        public UserIndex(IEnvironment environment) {
            this.environment = environment;
            excludedUsers = new HashSet<Guid>();
            excludedUsers.Add(new Guid("0b413a15-1dce-4e48-8cbb-108102c632d5"));
            excludedUsers.Add(new Guid("c0cbd63b-de03-49a1-a2e1-a63f03f0c7dd"));
            excludedUsers.Add(new Guid("b94ceaa0-918c-4f3d-852a-ce35f9250f6b"));
            excludedUsers.Add(new Guid("091b3f37-fb70-43b1-9ab2-eee1f401e79d")); //WindowsUserAdmin
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so a key from BeyondOEE or DataHealth that
        /// matches one added above (for example "InfoScreens") raises ArgumentException and nothing
        /// is returned.
        /// </summary>
        public Dictionary<string, Object> GetAllIndexData() {
            Dictionary<string, Object> indexData = new Dictionary<string, object>();
            //Current installation
            indexData.Add("UniqueEmailRecipients", UniqueEmailRecipients());
            indexData.Add("UsersLookingAtReports", UsersLookingAtReports());
            indexData.Add("RegularlyUsedReports", RegularlyUsedReports());
            indexData.Add("InfoScreens", InfoScreens());
            indexData.Add("SavedReports", SavedReports());
            indexData.Add("AutoEmails", AutoEmails());
            indexData.Add("AutoPrintOuts", AutoPrintOuts());
            indexData.Add("OfficeToolsUniqueActiveUsers", OfficeToolsUniqueActiveUsers());
            indexData.Add("OfficeToolsAllUsers", OfficeToolsAllUsers());
            indexData.Add("OfficeToolsActivity", OfficeToolsActivity());
            indexData.Add("OperatorToolsActivity", OperatorToolsActivity());
            indexData.Add("TotalScheduledTime", TotalScheduledTime());
            indexData.Add("ActivatedFeatures", ActivatedFeatures());
            indexData.Add("IoTDevicesCollectingData", IoTDevicesCollectingData());
            indexData.Add("HasCustomAdaptation", HasCustomAdaptation());
            indexData.Add("HasCustomIntegration", HasCustomIntegration());
            indexData.Add("ActiveMeasurepoints__OfLicenseMax", ActiveMeasurepoints__OfLicenseMax());
            indexData.Add("ActiveScreens_OfLicenseMax", ActiveScreens_OfLicenseMax());
            indexData.Add("PotentialOfFullFactory", PotentialOfFullFactory());
            // Counts only units whose dynamic HideFromReports property is false; with 12 units of
            // which 2 are hidden, the value is 10.
            indexData.Add("TotalProducingUnits", environment.Model.GetItems(DataRepositoryShared.RSEntityTypes.RSProducingUnit, true)
                .Cast<dynamic>().Where(x=>!x.HideFromReports).Count());
            //Other installations
            Dictionary<string, string> indexDataOtherInstallation = BeyondOEE();
            foreach (KeyValuePair<string, string> entry in indexDataOtherInstallation) {
                // Null values become empty strings, which SendDataToInflux later records as 0.
                indexData.Add(entry.Key, (entry.Value != null ? entry.Value : ""));
            }
            Dictionary<string, double> indexDataDataHealth = DataHealth();
            foreach (KeyValuePair<string, double> entry in indexDataDataHealth) {
                indexData.Add(entry.Key, entry.Value);
            }
            return indexData;
        }
        /// <summary>
        /// A new service is created on each call from the UsageIndex settings.
        /// </summary>
        public void SendDataToInflux(Dictionary<string, Object> userIndexData) {
            InfluxDBTimeSeriesService influx = new InfluxDBTimeSeriesService((string)environment.Settings.UsageIndex.Address,
                                (string)environment.Settings.UsageIndex.Token,
                                (string)environment.Settings.UsageIndex.Bucket, (string)environment.Settings.UsageIndex.Org);

            // One local timestamp is shared by every point, so all metrics from one send line up
            // in time.
            var time = DateTime.Now;
            foreach (KeyValuePair<string, dynamic> entry in userIndexData) {
                if (entry.Value is Boolean) {
                    // Booleans are sent as 1 or 0, with "bool" and the text "True" or "False"
                    // passed as extra arguments.
                    influx.AddValue(time, (entry.Value ? 1 : 0), entry.Key, "installation", environment.Installation.InstallationID.ToString(), "bool", entry.Value.ToString());
                }
                else if (entry.Value is String) {
                    // Strings record only presence: null or "" gives 0 and any text gives 1; the
                    // text itself is not sent.
                    influx.AddValue(time, (string.IsNullOrEmpty(entry.Value) ? 0 : 1), entry.Key, "installation", environment.Installation.InstallationID.ToString());
                }
                else {
                    // Every other value is cast to double at runtime, so a count of 10 is sent as
                    // 10.0; a value that cannot convert throws and ends the loop partway through.
                    influx.AddValue(time, (double)entry.Value, entry.Key, "installation", environment.Installation.InstallationID.ToString());
                }
            }
        }
    }
}
