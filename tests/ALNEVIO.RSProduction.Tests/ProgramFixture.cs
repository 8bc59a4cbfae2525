using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Stubs.Servers;
using Unity;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.UI.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALNEVIO.RSProduction.Tests
{
    /// <summary>
    /// The hub stand-in on a free loopback port with the shipped installation, and the program
    /// started against it as its shell starts it, until the framework is initialised.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private readonly Task<int> _run;

        public ProgramFixture()
        {
            Stubs = StubHost.Start("http://127.0.0.1:" + FreePort(), Path.Combine(AppContext.BaseDirectory, "installation.json"));
            SettingsFile = WriteSettings(Stubs);
            Application = new ConsoleApplication(new[] { "--settings", SettingsFile });
            _run = Task.Run(() => Application.Run(_stop));
            Assert.True(SpinWait.SpinUntil(() => Application.Container != null && Environment.FrameworkInitialized, 30000), "The framework did not initialise.");
        }

        public StubHost Stubs { get; }
        public string SettingsFile { get; }
        public ConsoleApplication Application { get; }
        public IUnityContainer Container => Application.Container;
        public IEnvironment Environment => Container.Resolve<IEnvironment>();
        public IDataModel Model => Container.Resolve<IDataModel>();

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The shipped loopback settings pointed at the stand-ins.
        /// </summary>
        public static string WriteSettings(StubHost stubs)
        {
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.local.json")));
            settings["DataStore"]["KnownHubs"] = new JArray(new JObject { ["URL"] = new Uri(stubs.Url).Authority });
            settings["NPSApiAddress"] = stubs.Url + "/nps/v1/";
            string path = Path.GetTempFileName();
            File.WriteAllText(path, settings.ToString());
            return path;
        }

        public void Dispose()
        {
            _stop.Set();
            _run.Wait(10000);
            Stubs.Stop();
        }
    }
}

namespace ALNEVIO.RSProduction.Tests
{
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}
