using System;

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    /// <summary>
    /// The application log. The source names the method or part that writes the entry.
    /// </summary>
    public interface ILog
    {
        void Debug(string message, string source = "");
        void Information(string message, string source = "");
        void Warning(string message, string source = "");
        void Error(string message, string source = "");
        void Error(string message, Exception exception, string source = "");
        void UnhandledException(Exception exception, string source = "");
        void UnhandledException(string message, Exception exception, string source = "");
        void SevereUnhandledException(string message, Exception exception, string source = "");
        void Write(LogItemType type, string message, string source = "");
    }
}
