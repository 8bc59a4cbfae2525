using System;
using System.IO;

namespace ALNEVIO.RSProduction.Framework.UI.Data
{
    /// <summary>
    /// The data folder is ALNEVIO/RSProduction in the local application data, created when
    /// missing; the application folder is the program's.
    /// </summary>
    public class LocalDataStore : ILocalDataStore
    {
        public string GetCurrentDataDirectory()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALNEVIO", "RSProduction");
            return Directory.CreateDirectory(folder).FullName;
        }

        public string GetApplicationDirectory()
        {
            return AppContext.BaseDirectory;
        }
    }
}
