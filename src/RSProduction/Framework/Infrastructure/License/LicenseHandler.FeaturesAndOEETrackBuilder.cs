namespace ALNEVIO.RSProduction.Framework.Infrastructure.License
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Library.DataProxy;
    using Unity;


    public sealed partial class LicenseHandler : ILicenseHandler
    {
        /// <summary>
        /// Returns a list of features that are enabled by a license
        /// </summary>
        /// <param name="license">The license that enables the product features</param>
        /// <returns>A list of Guids that represent features</returns>
        private List<Guid> GetFeatures(dynamic license)
        {
            // Each feature's ID is read through dynamic binding, then Cast<Guid> unboxes it, so an
            // ID that is not a boxed Guid throws InvalidCastException while the list is built. A
            // null EnablesProductFeatures fails the cast to IEnumerable.
            return ((IEnumerable<dynamic>)license.EnablesProductFeatures).Select(x => x.ID).Cast<Guid>().ToList();
        }
        /// <summary>
        /// Builds a <see cref="RSOEETrackLicense"/> that includes the list of features that a license enables
        /// </summary>
        /// <param name="license">The license registration</param>
        /// <returns>The license with its enabled features</returns>
        private RSOEETrackLicense BuildRSOEETrackLicense(dynamic license)
        {
            // The arguments are positional, so their order must match the RSOEETrackLicense
            // constructor. With dynamic arguments the overload is resolved at run time, so a
            // mismatch fails only when this runs.
            return new RSOEETrackLicense(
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
