/*
 * Declares the reads that turn a producing unit's records in an IDataModel into report rows of
 * scraps, optionally grouped by category or limited to those added by signal, and into stop and
 * scheduled TimeSpans over a closed period. The scrap reads accept an open end time.
 */
using System;
using System.Collections.Generic;
using ALNEVIO.RSProduction.Framework.Model;

namespace ALNEVIO.RSProduction.Framework.Data.Model
{
    /// <summary>
    /// Reads report figures from the model: scraps, stop time and scheduled time.
    /// </summary>
    public interface IDataExtractor
    {
        List<ReportDataItem> GetScraps(ReportDataItem item);
        List<ReportDataItem> GetScraps(dynamic producingUnit, DateTime startTime, DateTime? endTime, IDataModel model);
        List<ReportDataItem> GetScrapsByCategory(dynamic producingUnit, DateTime startTime, DateTime? endTime, IDataModel model, bool OnlyAddedBySignal = false);
        TimeSpan GetStopTime(IRSProxyItem producingUnit, IDataModel model, DateTime startTime, DateTime endTime);
        TimeSpan GetScheduledTime(IRSProxyItem producingUnit, IDataModel model, DateTime startTime, DateTime endTime);
    }
}
