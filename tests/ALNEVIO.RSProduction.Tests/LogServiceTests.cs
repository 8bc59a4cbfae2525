/*
 * Tests how LogService picks its folders from an ILocalDataStore. It uses the data folder first,
 * then the application folder when reading the data folder throws, and then the user's local
 * application data folder when neither gives an existing folder.
 */
using System;
using System.IO;
using ALNEVIO.RSProduction.Framework.Services;
using ALNEVIO.RSProduction.Framework.UI.Data;
using Xunit;

namespace ALNEVIO.RSProduction.Tests
{
    public class LogServiceTests
    {
        /// <summary>
        /// Delegates let each test decide what each folder call returns or throws; both default to
        /// empty strings.
        /// </summary>
        private class Folders : ILocalDataStore
        {
            public Func<string> Data = () => "";
            public Func<string> Application = () => "";
            public string GetCurrentDataDirectory() => Data();
            public string GetApplicationDirectory() => Application();
        }

        private static readonly string localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        [Fact]
        public void TheLogFolderIsTheDataFolderFirst()
        {
            // The data folder must really exist to be chosen, so a temporary one is created.
            string data = Directory.CreateTempSubdirectory().FullName;
            var folders = new Folders { Data = () => data, Application = () => AppContext.BaseDirectory };

            // GetLogDirectory appends "logs" to the chosen base folder.
            Assert.Equal(Path.Combine(data, "logs"), new LogService().GetLogDirectory(folders));
        }

        [Fact]
        public void AFailingDataFolderFallsBackToTheApplicationFolder()
        {
            var folders = new Folders { Data = () => throw new IOException(), Application = () => AppContext.BaseDirectory };

            Assert.Equal(AppContext.BaseDirectory, new LogService().GetLogBaseDirectory(folders));
        }

        [Fact]
        public void AMissingFolderFallsBackToLocalApplicationData()
        {
            // A random path under the temp folder that is never created; the application folder
            // stays an empty string.
            var missing = new Folders { Data = () => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) };
            var none = new Folders();

            Assert.Equal(localApplicationData, new LogService().GetLogBaseDirectory(missing));
            Assert.Equal(localApplicationData, new LogService().GetLogBaseDirectory(none));
        }
    }
}
