/*
 * Builds the removal message for a stop, testing a missing start first and a far-future start
 * second, so the first matching case picks the text.
 */
using Deedle;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Diagnostics.Contracts;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Windows;

namespace Library.DataProxy.Model
{
    public partial class StopVerificationService
    {
        /// <summary>
        /// Each message ends with the stop's id.
        /// </summary>
        private static string GetStopDisableReason(dynamic stop, Guid stopId)
        {
            if (stop.IntervalStart == null)
            {
                return string.Format("Stop is invalid, removing it {0}", stopId);
            }
            if (IsTimestampUnreasonablyInFuture(stop.IntervalStart))
            {
                return string.Format("Stop has IntervalStart unreasonably in the future, removing it {0}", stopId);
            }
            // Any stop passing both checks gets this message, as duration is not tested here.
            return string.Format("Stop has negative duration, removing it {0}", stopId);
        }
    }
}
