using System;
using System.IO;
using System.Reflection;

namespace Library.Utils
{
    public static class VersionHelper
    {
        /// <summary>
        /// The shared folder of the running version (common application data, ALNEVIO,
        /// RSProduction, version), or an empty string when that folder does not exist.
        /// </summary>
        public static string GetLogBaseDirectory()
        {
            string version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ALNEVIO", "RSProduction", version);
            return Directory.Exists(folder) ? folder : "";
        }
    }
}
