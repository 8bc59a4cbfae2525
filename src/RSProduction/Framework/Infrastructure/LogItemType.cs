namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    /// <summary>
    /// Severity of an entry written through <see cref="ILog.Write"/>.
    /// </summary>
    public enum LogItemType
    {
        Warning,
        ClientWarning,
        ClientError
    }
}
