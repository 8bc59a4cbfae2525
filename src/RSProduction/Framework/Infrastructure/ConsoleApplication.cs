using System;
using System.Threading;
using System.Threading.Tasks;
using Unity;
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure.License;
using ALNEVIO.RSProduction.Framework.Infrastructure.Messages;
using ALNEVIO.RSProduction.Framework.Services;

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    /// <summary>
    /// The console shell of the program: it builds the container, logs in as the user of the
    /// settings, starts the data manager (which loads the model), prints the framework's messages
    /// one line each, and runs until it is told to stop. Once the framework is initialised it
    /// sends the pending NPS answers, runs the stop maintenance and sends the usage index. A
    /// restart builds everything anew; a restart after a critical error ends the run with exit
    /// code 1.
    /// </summary>
    public class ConsoleApplication : IRSProductionApplication
    {
        private readonly string[] _args;
        private readonly ManualResetEventSlim _restart = new ManualResetEventSlim(false);
        private int _exitCode;
        private bool _reload;

        public ConsoleApplication(string[] args)
        {
            _args = args;
        }

        public IUnityContainer Container { get; private set; }

        /// <summary>
        /// Runs until the stop handle is set or a critical restart is asked for; returns the exit code.
        /// </summary>
        public int Run(WaitHandle stop)
        {
            do
            {
                _restart.Reset();
                _reload = false;
                Start();
                WaitHandle.WaitAny(new[] { stop, _restart.WaitHandle });
                Stop();
            }
            while (_reload && !stop.WaitOne(0));
            return _exitCode;
        }

        private void Start()
        {
            Library.Utils.ParameterHolder.Parameters = _args;
            Container = new Bootstrapper(SettingsPath()).Build(this);
            var messenger = Container.Resolve<IMessenger>();
            messenger.Register<InformationMessage>(this, m => Console.WriteLine(m.Message));
            messenger.Register<ErrorMessage>(this, m => Console.WriteLine("Error: " + m.Message));
            messenger.Register<RestartApplicationMessage>(this, m => RestartApplication(false, 0));
            var stopVerification = Library.DataProxy.Model.StopVerificationService.Start(Container.Resolve<Data.Model.IDataModel>(), Container.Resolve<ILog>(), Container.Resolve<Event.IEventDispatcher>());
            messenger.Register<FrameworkInitialized>(this, m =>
            {
                Console.WriteLine(m.Message);
                if (m.Error != null)
                    return;
                Container.Resolve<INPSService>().SendNPSItemsToApi();
                Task.Run(() =>
                {
                    try
                    {
                        stopVerification.StopMaintenance(Library.DataProxy.Model.StopVerificationService.DefaultChangeBudget);
                        var index = new UserIndex(Container.Resolve<UI.Model.IEnvironment>());
                        index.SendDataToInflux(index.GetAllIndexData());
                    }
                    catch (Exception e)
                    {
                        Container.Resolve<ILog>().UnhandledException(e, "ConsoleApplication");
                    }
                });
            });
            Container.Resolve<ILog>().Information("RSProduction started", "ConsoleApplication");

            var statistics = Container.Resolve<IClientStatisticService>();
            statistics.CurrentItem.LoginStarted = RSDateTime.Now;
            statistics.Enable();
            Container.Resolve<IProductFeatureHandler>();
            Container.Resolve<IIOMetricServiceClient>();
            Container.Resolve<ITimeSeriesService>();
            statistics.CurrentItem.LoginFinished = RSDateTime.Now;
            Container.Resolve<DataManager>();
        }

        private void Stop()
        {
            Container.Resolve<DataManager>().ShutDown();
            Container.Resolve<ILog>().Information("RSProduction stopped", "ConsoleApplication");
            Container.Resolve<IMessenger>().Unregister(this);
            Container.Dispose();
        }

        private string SettingsPath()
        {
            int index = Array.IndexOf(_args, "--settings");
            if (index >= 0 && index + 1 < _args.Length)
                return _args[index + 1];
            return System.IO.Path.Combine(AppContext.BaseDirectory, "settings.json");
        }

        public void RestartApplication(bool isCriticalError, int delaySeconds, bool showDialog = true)
        {
            Console.WriteLine(isCriticalError
                ? "A critical error occurred; the program stops in " + delaySeconds + " seconds."
                : "The program restarts in " + delaySeconds + " seconds.");
            Task.Delay(TimeSpan.FromSeconds(delaySeconds)).ContinueWith(t =>
            {
                if (isCriticalError)
                    _exitCode = 1;
                else
                    _reload = true;
                _restart.Set();
            });
        }

        public void ShowMessagePrompt(string title, string message)
        {
            Console.WriteLine(title + ": " + message);
        }
    }
}
