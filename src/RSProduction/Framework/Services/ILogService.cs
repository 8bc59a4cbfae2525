/*
 * Contract that works out the base log directory and the log directory from a local data store of
 * settings.
 */
using ALNEVIO.RSProduction.Framework.UI.Data;

namespace ALNEVIO.RSProduction.Framework.Services
{
    public interface ILogService
    {
        string GetLogBaseDirectory(ILocalDataStore settings);
        string GetLogDirectory(ILocalDataStore settings);
    }
}
