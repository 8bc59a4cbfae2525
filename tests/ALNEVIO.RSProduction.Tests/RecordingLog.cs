/*
 * Implements ILog by appending one formatted string per call to a public list, which tests read
 * back after running code that logs. Every overload goes through one private formatter, so each
 * entry is the level, a colon, the message and, when an exception is passed, its type name. The
 * source argument is never recorded.
 */
using System;
using System.Collections.Generic;
using ALNEVIO.RSProduction.Framework.Infrastructure;

namespace ALNEVIO.RSProduction.Tests
{
    /// <summary>
    /// A log that keeps its entries, for the tests that check what the code logs.
    /// </summary>
    public class RecordingLog : ILog
    {
        public List<string> Entries { get; } = new List<string>();

        /// <summary>
        /// Builds entries like "Error: Disk full IOException". It locks the list so that calls from
        /// background threads cannot interleave inside List.Add.
        /// </summary>
        private void Add(string level, string message, Exception exception = null)
        {
            lock (Entries)
                Entries.Add(level + ": " + message + (exception == null ? "" : " " + exception.GetType().Name));
        }

        public void Debug(string message, string source = "") => Add("Debug", message);
        public void Information(string message, string source = "") => Add("Information", message);
        public void Warning(string message, string source = "") => Add("Warning", message);
        public void Error(string message, string source = "") => Add("Error", message);
        public void Error(string message, Exception exception, string source = "") => Add("Error", message, exception);
        public void UnhandledException(Exception exception, string source = "") => Add("Error", exception.Message, exception);
        public void UnhandledException(string message, Exception exception, string source = "") => Add("Error", message, exception);
        /// <summary>
        /// Severe exceptions are the only calls recorded at the Fatal level.
        /// </summary>
        public void SevereUnhandledException(string message, Exception exception, string source = "") => Add("Fatal", message, exception);
        public void Write(LogItemType type, string message, string source = "") => Add(type.ToString(), message);
    }
}
