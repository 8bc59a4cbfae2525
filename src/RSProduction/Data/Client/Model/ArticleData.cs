/*
 * Holds data with no logic. Each kWh total comes with its cost and emission, and the Waste fields
 * give the same three for energy counted as waste.
 */
using System;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    /// <summary>
    /// The energy and the units of an article, over one interval or in all.
    /// </summary>
    public class ArticleData
    {
        public Guid ID { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string ArticleName { get; set; }
        public string ArticleNumber { get; set; }
        public double TotalkWh { get; set; }
        public double TotalCostkWh { get; set; }
        public double TotalEmissionkWh { get; set; }
        public double WasteTotalkWh { get; set; }
        public double WasteTotalCostkWh { get; set; }
        public double WasteTotalEmissionkWh { get; set; }
        public double Approved { get; set; }
        /// <summary>
        /// The four unit counts are doubles, so they can hold fractional quantities.
        /// </summary>
        public double Produced { get; set; }
        public double Scrapped { get; set; }
        public double Reworked { get; set; }
    }
}
