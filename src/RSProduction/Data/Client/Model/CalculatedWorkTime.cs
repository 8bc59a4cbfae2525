namespace ALNEVIO.RSProduction.Data.Client.Model
{
    /// <summary>
    /// The figures of a work time within the calculated period: its production time (its time
    /// less its stops, in seconds) and its units.
    /// </summary>
    public class CalculatedWorkTime : CalculatedUnitItem
    {
        public dynamic WorkTime { get; set; }
        public double ProductionTimeDuration_data { get; set; }
    }
}
