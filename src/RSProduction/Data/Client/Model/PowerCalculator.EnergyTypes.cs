/*
 * Gives each CO2e, ElectricityPrice and PowerSource item whose EnergyType is null the single item
 * the model holds under one fixed Guid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALNEVIO.RSProduction.Framework.Data.Model;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    public partial class PowerCalculator : IPowerCalculator
    {
        private void FillMissingEnergyType()
        {
            IRSProxyItem electricityEnergyType = environment.Model.GetItem(new Guid("c8752320-5917-4710-be3b-2f70b551e33c"));
            List<IRSProxyItem> items = new List<IRSProxyItem>();
            // AddRange runs each filter at once, so the list holds only items whose EnergyType was
            // null before any assignment. EnergyType is read through dynamic, so an item without
            // that member fails at run time.
            items.AddRange(environment.Model.GetItems(DataRepositoryShared.RSEntityTypes.CO2e, true)
                .Where(x => ((dynamic)x).EnergyType == null));
            items.AddRange(environment.Model.GetItems(DataRepositoryShared.RSEntityTypes.ElectricityPrice, true)
                .Where(x => ((dynamic)x).EnergyType == null));
            items.AddRange(environment.Model.GetItems(DataRepositoryShared.RSEntityTypes.PowerSource, true)
                .Where(x => ((dynamic)x).EnergyType == null));

            // Items that already have an energy type never reach this loop and keep theirs.
            foreach (dynamic item in items)
                item.EnergyType = electricityEnergyType;
        }
    }
}
