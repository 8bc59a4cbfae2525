using System;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    /// <summary>
    /// The clock of the program: local time corrected by the difference to the server's time.
    /// </summary>
    public static class RSDateTime
    {
        private static double syncDifference;

        /// <summary>
        /// Local time plus SyncDifference seconds.
        /// </summary>
        public static DateTime Now
        {
            get { return DateTime.Now.AddSeconds(syncDifference); }
        }

        /// <summary>
        /// Seconds the server is ahead of this machine. Each change counts as a correction.
        /// </summary>
        public static double SyncDifference
        {
            get { return syncDifference; }
            set
            {
                LastCorrection = value - syncDifference;
                LastCorrectionDate = DateTime.Now;
                NumberOfCorrections++;
                syncDifference = value;
            }
        }

        public static long NumberOfCorrections { get; private set; }

        public static double LastCorrection { get; private set; }

        public static DateTime LastCorrectionDate { get; private set; }
    }
}
