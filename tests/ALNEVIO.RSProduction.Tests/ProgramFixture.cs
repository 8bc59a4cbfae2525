using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DataRepositoryShared.Syncronization;
using Newtonsoft.Json.Linq;
using Stubs.Servers;
using Unity;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALNEVIO.RSProduction.Tests
{
    /// <summary>
    /// A program started as its shell starts it, until the framework is initialised; the
    /// fixture's program has the hub stand-in on a free loopback port with the shipped installation.
    /// </summary>
    public class RunningProgram : IDisposable
    {
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private readonly Task<int> _run;

        static RunningProgram()
        {
            // The framework keeps several loops on pool threads; a cold pool would delay them.
            ThreadPool.SetMinThreads(64, 64);
        }

        public RunningProgram(string settingsFile)
        {
            SettingsFile = settingsFile;
            Application = new ConsoleApplication(new[] { "--settings", settingsFile });
            _run = Task.Run(() => Application.Run(_stop));
            Assert.True(SpinWait.SpinUntil(() => Application.Container != null && Environment.FrameworkInitialized, 30000), "The framework did not initialise.");
        }

        public string SettingsFile { get; }
        public ConsoleApplication Application { get; }
        public IUnityContainer Container => Application.Container;
        public IEnvironment Environment => Container.Resolve<IEnvironment>();
        public IDataModel Model => Container.Resolve<IDataModel>();

        public dynamic New(string typeCaption)
        {
            return Model.CreateNew(Model.EmptyTypes.Values.First(t => t.Caption == typeCaption).ID);
        }

        public dynamic Save(string typeCaption, params (string Field, object Value)[] values)
        {
            dynamic item = New(typeCaption);
            foreach (var (field, value) in values)
                TypeHelper.SetProperty((object)item, field, value);
            Model.Save((IRSProxyItem)item);
            return item;
        }

        /// <summary>
        /// Stops the program; it must end cleanly.
        /// </summary>
        public virtual void Dispose()
        {
            _stop.Set();
            Assert.True(_run.Wait(10000), "The program did not stop.");
            Assert.Equal(0, _run.Result);
        }
    }

    public class ProgramFixture : RunningProgram
    {
        public ProgramFixture()
            : this(StubHost.Start("http://127.0.0.1:" + FreePort(), Path.Combine(AppContext.BaseDirectory, "installation.json")))
        {
        }

        private ProgramFixture(StubHost stubs)
            : base(WriteSettings(stubs))
        {
            Stubs = stubs;
        }

        public StubHost Stubs { get; }

        /// <summary>
        /// Another client of the same hub; with a list it loads the model and collects the changes
        /// the hub relays to it.
        /// </summary>
        public RSClient OtherClient(List<ChangeBase> received = null)
        {
            var client = new RSClient(new StoreSettings { KnownHubs = { new KnownHub { URL = new Uri(Stubs.Url).Authority } } }, 1001, new RecordingLog());
            client.GetCurrentDefinitions();
            if (received != null)
            {
                client.ChangeRecievedEvent += (s, e) => { lock (received) received.Add(e.Change); };
                client.GetCurrentModel(Guid.Empty);
            }
            return client;
        }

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

        /// <summary>
        /// How many lines of today's log of the programs hold the text.
        /// </summary>
        public static int LogLines(string text)
        {
            string file = Path.Combine(new Framework.Services.LogService().GetLogDirectory(new Framework.UI.Data.LocalDataStore()), "RSProduction-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Split('\n').Count(l => l.Contains(text));
        }

        public override void Dispose()
        {
            base.Dispose();
            Stubs.Stop();
        }
    }

    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}
