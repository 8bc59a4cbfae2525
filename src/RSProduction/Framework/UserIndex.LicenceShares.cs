/*
 * Computes licence-usage figures: the share of licensed screens in use, the share of potential
 * measure points covered by producing units, and which add-on licences exist. Both percentages
 * pass through DivisionToPercent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataRepositoryShared;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure.License;

namespace ALNEVIO.RSProduction.Framework
{
    public partial class UserIndex
    {

        public double ActiveScreens_OfLicenseMax()
        {
            // The licence maximum comes from a fixed model item whose Value must parse as an int,
            // or this throws.
            var licenseMax = int.Parse(((dynamic)environment.Model.GetItem(Guid.Parse("8a84de9d-9cd7-4279-b3f4-318ca8a4dd91"))).Value);
            // Counts only screens without Parts that have at least one of the three views set.
            var currentScreens = environment.Model.GetItems(RSEntityTypes.RSScreen, true).Cast<dynamic>().Where(x => x.Parts.Count == 0 && (x.OfficeToolsView != null || x.BigScreenView != null || x.OperatorToolsView != null)).Count();
            return DivisionToPercent(currentScreens, licenseMax);
        }

        public double PotentialOfFullFactory()
        {
            try
            {
                var producingUnitCount = environment.Model.GetItems(RSEntityTypes.RSProducingUnit, true).Cast<dynamic>().Count();
                return DivisionToPercent(producingUnitCount, environment.Installation.PotentialMeasurePoints);
            }
            catch (Exception)
            {
                // Any exception yields 0 percent.
                return 0;
            }

        }

        public Dictionary<string, string> BeyondOEE()
        {
            // Each entry takes the first licence name containing its key in any case, or null if
            // none does.
            var names = environment.LicenseHandler.AllLicenses.Select(x => x.Name).ToList();
            return new Dictionary<string, string>()
            {
                {"ACT", names.Where(x => x.ToLower().Contains("act")).FirstOrDefault()},
                { "Energy", names.Where(x => x.ToLower().Contains("energy")).FirstOrDefault() },
                { "Andon", names.Where(x => x.ToLower().Contains("andon")).FirstOrDefault() }

            };
        }

        public double DivisionToPercent(int subtotal, int total)
        {
            // A zero total reports 100 instead of dividing by zero.
            if (total == 0)
            {
                return 100;
            }
            else if (subtotal == 0)
            {
                return 0;
            }
            else
            {

                // Example: 3 of 8 gives 37.5.
                return Math.Round(100 * (((double) subtotal) / total),1);
            }
        }

    }

    
}
