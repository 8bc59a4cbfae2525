namespace ALNEVIO.RSProduction.Data.Client.Model
{
    /// <summary>
    /// Unit counts of a calculation: produced, approved, scrapped (in all and within the
    /// scheduled time) and reworked.
    /// </summary>
    public class CalculatedUnitItem
    {
        public double ProducedUnits_Total_data { get; set; }
        public double ApprovedUnits_Total_data { get; set; }
        public double ScrappedUnits_Total_data { get; set; }
        public double ScrappedUnits_Scheduled_data { get; set; }
        public double ReworkedUnits_Total_data { get; set; }
    }
}
