/*
 * Decides whether a cycle's timestamps are usable for stop verification, picks out non-cycle
 * events that carry a stop reason, and formats a stop as a one-line text report. A cycle is
 * rejected if either timestamp is missing, the two are out of order, or either lies further ahead
 * than FutureDataThreshold beyond RSDateTime.Now.
 */
using ALNEVIO.RSProduction.Data.Client.Model;
using System;
using System.Linq;
using System.Text;

namespace Library.DataProxy.Model
{
    /// <summary>
    /// Service responsible for verifying and filtering stop modification data based on timestamp comparisons
    /// </summary>
    public partial class StopVerificationService
    {
        private static bool IsValidCycleForStopVerification(dynamic cycle)
        {
            // Both values are checked before conversion, so a missing one rejects the cycle.
            if (cycle.TimeStamp == null || cycle.LastTimeStamp == null)
                return false;

            DateTime timeStamp = cycle.TimeStamp;
            DateTime lastTimeStamp = cycle.LastTimeStamp;

            // Only a start strictly after the end is rejected; equal timestamps pass.
            if (timeStamp > lastTimeStamp)
                return false;

            if (IsTimestampUnreasonablyInFuture(timeStamp))
                return false;

            if (IsTimestampUnreasonablyInFuture(lastTimeStamp))
                return false;

            return true;
        }

        private static bool IsTimestampUnreasonablyInFuture(DateTime timestamp)
        {
            // The comparison is strict, so a timestamp exactly at now plus the threshold is still
            // accepted.
            return timestamp > RSDateTime.Now.Add(FutureDataThreshold);
        }

        private static bool HasStopReason(ProductionEvent ev)
        {
            // Cycle events never count, even when their Item holds a stop reason.
            return ev.Type != ProductionEvent.EventType.Cycle && ev.Item.StopReason != null;
        }

        /// <summary>
        /// Creates a comprehensive string report of original stop modification data
        /// </summary>
        /// <param name="stop">Original stop event</param>
        /// <returns>Formatted string containing original stop modification details</returns>
        private static string ReportStopModificationData(dynamic stop)
        {
            var report = new StringBuilder();

            report.Append($"Stop ID: {stop.ID}, ");
            report.Append($"Start: {stop.IntervalStart}, ");
            report.Append($"End: {stop.IntervalEnd}, ");
            // A null stop reason or station prints as "None"; the comment is printed as is, with
            // no trailing separator.
            report.Append($"StopReason: {(stop.StopReason != null ? stop.StopReason.Name : "None")}, ");
            report.Append($"Station: {(stop.Station != null ? stop.Station.Name : "None")}, ");
            report.Append($"Comment: {stop.Comment}");

            return report.ToString();
        }
    }
}
