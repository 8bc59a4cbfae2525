/*
 * Turns an installation record, read through dynamic member access, into a LicenseEnvelope. With
 * no record, it returns a fixed envelope holding hard-coded track, team, pulse, ACT, standard
 * support and two custom licenses. Otherwise each entry in the record's Licenses is routed by its
 * EntityTypeID to the matching Build method, and the result is stored in the envelope slot for
 * that type. The Build methods, and the GUID constants and log field it compares against, live in
 * the class's other parts.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Threading;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.License
{
    public sealed partial class LicenseHandler : ILicenseHandler
    {
        /// <summary>
        /// Because the parameter is dynamic, InstallationID, Licenses and EntityTypeID are bound at
        /// run time, so a record lacking one of them fails with a binder exception at that access
        /// rather than at compile time.
        /// </summary>
        private LicenseEnvelope BuildLicenseEnvelopeFromDefinitions(dynamic installation)
        {
            // A null record does not throw; it yields the fixed envelope below.
            if (installation == null)
            {
                // Every fixed license is dated ten days before the current local time, so the
                // values shift with each call. CustomLicenses has no new, so the collection
                // initializer calls Add on the list the envelope already holds; LicenseEnvelope
                // must create that list itself or this throws.
                return new LicenseEnvelope
                {
                    Installation = 123123,
                    RSOEETrackLicense = new RSOEETrackLicense(999999, DateTime.Now.AddDays(-10), null, "2132987-310", "RS OEE Track License", "Lorem ipsum dolor sit amet, consectetur adipiscing elit, sed do eiusmod tempor incididunt ut labore et dolore magna aliqua. Ut enim ad minim veniam, quis nostrud exercitation ullamco laboris nisi ut aliquip ex ea commodo consequat.", "RS OEE Standard", new List<Guid>(), -10, -30),
                    RSOEETeamLicense = new RSOEETeamLicense(999999, DateTime.Now.AddDays(-10), null, "2132987-310", "RS OEE Team License", "Lorem ipsum dolor sit amet, consectetur adipiscing elit, sed do eiusmod tempor incididunt ut labore et dolore magna aliqua. Ut enim ad minim veniam, quis nostrud exercitation ullamco laboris nisi ut aliquip ex ea commodo consequat.", "RS OEE Standard", new List<Guid>(), -10, -30),
                    RSOEEPulseLicense = new RSOEEPulseLicense(999999, DateTime.Now.AddDays(-10), null, "2132987-310", "RS OEE Pulse License", "Lorem ipsum dolor sit amet, consectetur adipiscing elit, sed do eiusmod tempor incididunt ut labore et dolore magna aliqua. Ut enim ad minim veniam, quis nostrud exercitation ullamco laboris nisi ut aliquip ex ea commodo consequat.", "RS OEE Standard", new List<Guid>(), -10, -30),
                    RSActLicense = new RSActLicense(999999, DateTime.Now.AddDays(-10), null, "2132987-311", "RS ACT License", "Lorem ipsum dolor sit amet, consectetur adipiscing elit, sed do eiusmod tempor incididunt ut labore et dolore magna aliqua. Ut enim ad minim veniam, quis nostrud exercitation ullamco laboris nisi ut aliquip ex ea commodo consequat.", "RS OEE Standard", new List<Guid>()),
                    StandardSupportLicense = new RSStandardSupportLicense(999999, DateTime.Now.AddDays(-10), null, "2132987-310", "Standard support", "Lorem ipsum dolor sit amet, consectetur adipiscing elit, sed do eiusmod tempor incididunt ut labore et dolore magna aliqua. Ut enim ad minim veniam, quis nostrud exercitation ullamco laboris nisi ut aliquip ex ea commodo consequat.", "Standard support ", new List<Guid>(), 5),
                    CustomLicenses =
                    {
                        new RSCustomLicense(999999, DateTime.Now.AddDays(-10), null, "2132987-410", "Goal value report", "Lorem ipsum dolor sit amet, consectetur adipiscing elit, sed do eiusmod tempor incididunt ut labore et dolore magna aliqua. Ut enim ad minim veniam, quis nostrud exercitation ullamco laboris nisi ut aliquip ex ea commodo consequat.", "RS OEE Standard", new List<Guid>()),
                        new RSCustomLicense(999999, DateTime.Now.AddDays(-10), null, "2132987-510", "SAP Integration", "Lorem ipsum dolor sit amet, consectetur adipiscing elit, sed do eiusmod tempor incididunt ut labore et dolore magna aliqua. Ut enim ad minim veniam, quis nostrud exercitation ullamco laboris nisi ut aliquip ex ea commodo consequat.", "SAP order integration", new List<Guid>())
                    }
                };
            }
            // The envelope starts with only the installation ID; every license slot keeps
            // LicenseEnvelope's default until a matching entry fills it.
            var envelope = new LicenseEnvelope {Installation = installation.InstallationID};
            // An empty Licenses sequence gives back an envelope carrying just the ID.
            foreach (var license in installation.Licenses)
            {
                // The first matching constant wins. For single-valued types, a later entry with
                // the same EntityTypeID replaces the earlier one, so the last one in the list is
                // kept. Custom licenses accumulate instead, e.g. two custom entries give a list of
                // two. An unmatched ID is logged and skipped without stopping the loop.
                if (license.EntityTypeID == RSOEETRACKLICENSEGUID)
                    envelope.RSOEETrackLicense = BuildRSOEETrackLicense(license);
                else if (license.EntityTypeID == RSOEEPULSELICENSEGUID)
                    envelope.RSOEEPulseLicense = BuildRSOEEPulseLicense(license);
                else if (license.EntityTypeID == RSOEETEAMLICENSEGUID)
                    envelope.RSOEETeamLicense = BuildRSOEETeamLicense(license);
                else if (license.EntityTypeID == RSACTLICENSEGUID)
                    envelope.RSActLicense = BuildRSActLicense(license);
                else if (license.EntityTypeID == RSANDONLICENSEGUID)
                    envelope.RSAndonLicense = BuildRSAndonLicense(license);
                else if (license.EntityTypeID == RSCMMSLICENSEGUID)
                    envelope.RSCMMSLicense = BuildRSCMMSLicense(license);
                else if (license.EntityTypeID == STANDARDLICENSEGUID)
                    envelope.StandardSupportLicense = BuildStandardLicense(license);
                else if (license.EntityTypeID == RSENERGYLICENSEGUID)
                    envelope.RSEnergyLicense = BuildRSEnergyLicense(license);
                else if (license.EntityTypeID == RSWOODEDITIONLICENSEGUID)
                    envelope.RSWoodEditionLicense = BuildRSWoodEditionLicense(license);
                else if (license.EntityTypeID == RSMONITORINTEGRATIONLICENSEGUID)
                    envelope.RSMonitorIntegrationLicense = BuildRSMonitorIntegrationLicense(license);
                else if (license.EntityTypeID == RSWEBLICENSEGUID)
                    envelope.RSWebLicense = BuildRSWebLicense(license);
                else if (license.EntityTypeID == CUSTOMLICENSEGUID)
                    envelope.CustomLicenses.Add(BuildCustomLicense(license));
                else
                    log.Error("Unknown license");
            }

            // Returned as is, with no check that any license was found.
            return envelope;
        }
    }
}
