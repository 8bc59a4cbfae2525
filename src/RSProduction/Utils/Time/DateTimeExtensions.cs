using System;
using System.Globalization;

namespace ALNEVIO.RSProduction.Utils.Time
{
    /// <summary>
    /// Time formatting of the program.
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The culture of the current language, set by the localization service.
        /// </summary>
        public static CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;

        /// <summary>
        /// Nanoseconds since 1970-01-01 UTC, as InfluxDB's line protocol wants them.
        /// </summary>
        public static string EpochAsString(this DateTime time)
        {
            return ((time.ToUniversalTime() - DateTime.UnixEpoch).Ticks * TimeSpan.NanosecondsPerTick).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "12.345 s" when asSeconds, else "01:02:03"; the short form leaves out the unit or the
        /// empty hours.
        /// </summary>
        public static string FormatTimeSpan(this TimeSpan span, bool asSeconds, bool shortForm)
        {
            if (asSeconds)
            {
                string seconds = span.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture);
                return shortForm ? seconds : seconds + " s";
            }
            if (shortForm && span.TotalHours < 1)
                return span.ToString(@"mm\:ss", CultureInfo.InvariantCulture);
            return ((int)span.TotalHours).ToString("00", CultureInfo.InvariantCulture) + span.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture);
        }
    }
}
