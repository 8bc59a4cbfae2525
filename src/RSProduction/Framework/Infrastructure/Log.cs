/*
 * Builds its own NLog configuration and LogFactory in the constructor instead of using NLog's
 * global configuration, so each Log instance writes on its own. Every public method maps to one
 * NLog level and goes through the private Write, which attaches the optional exception and stores
 * the source as an event property that the layout prints in brackets.
 */
using System;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    /// <summary>
    /// The application log over NLog: information and above to the console, everything to a
    /// daily file in the log folder.
    /// </summary>
    public class Log : ILog
    {
        /// <summary>
        /// Prints time, upper-case level, the source in brackets and the message; onexception adds
        /// the full exception text on a new line only when an exception is attached.
        /// </summary>
        private const string LayoutText = "${longdate} ${level:uppercase=true} [${event-properties:item=source}] ${message}${onexception:${newline}${exception:format=tostring}}";

        private readonly LogFactory _factory;
        private readonly Logger _logger;

        public Log(string logDirectory)
        {
            var config = new LoggingConfiguration();
            var console = new ConsoleTarget("console") { Layout = LayoutText };
            // The shortdate in the file name makes NLog start a new file each day inside
            // logDirectory.
            var file = new FileTarget("file")
            {
                FileName = Path.Combine(logDirectory, "RSProduction-${shortdate}.log"),
                Layout = LayoutText
            };
            // Console gets Info to Fatal and the file Debug to Fatal, so Debug entries appear only
            // in the file.
            config.AddRule(LogLevel.Info, LogLevel.Fatal, console);
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, file);

            _factory = new LogFactory();
            _factory.Configuration = config;
            _logger = _factory.GetLogger("RSProduction");
        }

        public void Debug(string message, string source = "")
        {
            Write(LogLevel.Debug, message, null, source);
        }

        public void Information(string message, string source = "")
        {
            Write(LogLevel.Info, message, null, source);
        }

        public void Warning(string message, string source = "")
        {
            Write(LogLevel.Warn, message, null, source);
        }

        public void Error(string message, string source = "")
        {
            Write(LogLevel.Error, message, null, source);
        }

        public void Error(string message, Exception exception, string source = "")
        {
            Write(LogLevel.Error, message, exception, source);
        }

        public void UnhandledException(Exception exception, string source = "")
        {
            // The ?. keeps a null exception from throwing here; the message then ends with nothing
            // after the colon.
            Write(LogLevel.Error, "Unhandled exception: " + exception?.Message, exception, source);
        }

        public void UnhandledException(string message, Exception exception, string source = "")
        {
            Write(LogLevel.Error, message, exception, source);
        }

        public void SevereUnhandledException(string message, Exception exception, string source = "")
        {
            // The only method that logs at Fatal.
            Write(LogLevel.Fatal, message, exception, source);
        }

        public void Write(LogItemType type, string message, string source = "")
        {
            // ClientError becomes Error; Warning and ClientWarning both become Warn.
            Write(type == LogItemType.ClientError ? LogLevel.Error : LogLevel.Warn, message, null, source);
        }

        private void Write(LogLevel level, string message, Exception exception, string source)
        {
            var entry = new LogEventInfo(level, _logger.Name, message) { Exception = exception };
            // Fills the property read by ${event-properties:item=source}; the default empty source
            // gives empty brackets.
            entry.Properties["source"] = source;
            _logger.Log(entry);
        }
    }
}
