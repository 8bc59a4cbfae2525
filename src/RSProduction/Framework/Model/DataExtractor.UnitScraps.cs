/*
 * Wraps one producing unit and a time window in a single-interval report item, then passes it to
 * the ReportDataItem overload of GetScraps and returns the results sorted by timestamp.
 */
using System;
using System.Collections.Generic;
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework.Data.Model;
using DataRepositoryShared;
using System.Linq;

namespace ALNEVIO.RSProduction.Framework.Model
{
    public partial class DataExtractor : IDataExtractor
    {
        public List<ReportDataItem> GetScraps(dynamic producingUnit, DateTime startTime, DateTime? endTime, IDataModel model)
        {
            var reportDataItem = new ReportDataItem();
            var interval = new DimensionInterval();
            interval.AddDimension(RSEntityTypes.RSProducingUnit, producingUnit.ID);
            interval.StartTime = startTime;
            // A null endTime makes the interval end at RSDateTime.Now.
            interval.EndTime = endTime == null ? RSDateTime.Now : endTime.Value;
            interval.Model = model;
            reportDataItem.DimensionIntervals.Add(interval);
            // Sorts ascending by payload timestamp before building the list.
            return GetScraps(reportDataItem).OrderBy(x => x.Payload.TimeStamp).ToList();
        }
    }
}
