/*
 * Picks a base folder for logs by trying a version-helper path, then the settings' current data
 * directory, then its application directory, and takes the "logs" subfolder of it for the log
 * directory.
 */
using Library.Utils;
using ALNEVIO.RSProduction.Framework.UI.Data;
using System;
using System.IO;

namespace ALNEVIO.RSProduction.Framework.Services
{
	/// <summary>
	/// Service class for the log directories
	/// </summary>
	public class LogService : ILogService
	{
		public string GetLogBaseDirectory(ILocalDataStore settings)
		{
			string logDir = "";
			try
			{
				try
				{
					logDir = VersionHelper.GetLogBaseDirectory();
				}
				catch { }

				try
				{
                    if(string.IsNullOrEmpty(logDir))
						logDir = settings.GetCurrentDataDirectory();
				}
				catch { }

                if(string.IsNullOrEmpty(logDir))
					logDir = settings.GetApplicationDirectory();
			}
			finally
			{
                // Any earlier choice that is empty or does not exist on disk is replaced by the
                // local application data folder.
                if(string.IsNullOrEmpty(logDir) || !Directory.Exists(logDir))
					logDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			}

			return logDir;

		}



		public string GetLogDirectory(ILocalDataStore settings)
		{
			return Path.Combine(GetLogBaseDirectory(settings), "logs");
		}
	}
}
