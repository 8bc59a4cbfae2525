using System;
using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    /// <summary>
    /// Energy, cost and CO2e of the producing units' power sources over a period.
    /// </summary>
    public interface IPowerCalculator
    {
        PowerResults Data { get; }
        void LoadData(DateTime startDate, DateTime endDate, TimeSpan groupByPeriod, bool calculateDetails, Action<IPowerCalculator> callback);
        void LoadEnergyData(DateTime startDate, DateTime endDate, TimeSpan groupByPeriod, bool calculateDetails, HashSet<Guid> producingUnitFilter = null, HashSet<Guid> powerSourceFilter = null);
    }
}
