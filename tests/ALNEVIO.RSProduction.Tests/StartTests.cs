using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using Unity;
using Xunit;

namespace ALNEVIO.RSProduction.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheProgramStartsWithASettingsFileAndStopsCleanly()
        {
            string settings = Path.GetTempFileName();
            File.WriteAllText(settings, "{}");
            var application = new ConsoleApplication(new[] { "--settings", settings });
            var stop = new ManualResetEvent(false);

            var run = Task.Run(() => application.Run(stop));
            Assert.True(SpinWait.SpinUntil(() => application.Container != null, 10000));
            Assert.NotNull(application.Container.Resolve<ILog>());
            stop.Set();

            Assert.True(run.Wait(10000));
            Assert.Equal(0, run.Result);
        }
    }
}
