/*
 * Builds an OEE data item for one producing unit from its production day intervals between the two
 * dates.
 */
using System;
using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Framework
{
    public partial class UserIndex
    {
        public object GetOEEForDataHealth(DateTime dayStart, DateTime dayEnd, dynamic producingUnit)
        {
            dynamic intervals = GetProductionDayIntervals(dayStart, dayEnd, producingUnit);
            // With no intervals, the two-argument overload is called with a new empty typed list
            // and false instead of the fetched collection.
            if (intervals.Count == 0) 
            {
                return ALNEVIO.RSProduction.Data.Client.Model.RSOEEDataItem.GetRSOEEDataItem(new List<ALNEVIO.RSProduction.Data.Client.Model.ProductionDataInterval>(), false);
            }
            return ALNEVIO.RSProduction.Data.Client.Model.RSOEEDataItem.GetRSOEEDataItem(intervals);
        }
    }
}
