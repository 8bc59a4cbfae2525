using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.Messages;
using DataRepositoryShared;
using Xunit;

namespace ALNEVIO.RSProduction.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheProgramLoadsTheInstallationFromTheHubAndStopsCleanly()
        {
            using (var program = new ProgramFixture())
            {
                Assert.Equal("Framework initialized.", program.Environment.FrameworkInitializedMessage.Message);
                Assert.Null(program.Environment.FrameworkInitializedMessage.Error);
                Assert.Equal("Administrator", program.Environment.CurrentUser.Caption);
                Assert.Equal(1001L, (long)program.Environment.Installation.InstallationID);
                Assert.NotEmpty(program.Model.GetItems(RSEntityTypes.RSLanguage));
            }
        }

        [Fact]
        public void TheStartRunsTheStopMaintenance()
        {
            using (var program = new ProgramFixture())
            {
                dynamic unit = program.Model.CreateNew(RSEntityTypes.RSProducingUnit);
                program.Model.Save((IRSProxyItem)unit);
                dynamic stop = program.Model.CreateNew(program.Model.EmptyTypes.Values.First(t => t.Caption == "RSCategorizedStop").ID);
                stop.ProducingUnit = unit;
                program.Model.Save((IRSProxyItem)stop);

                var second = new ConsoleApplication(new[] { "--settings", program.SettingsFile });
                var stopRun = new ManualResetEvent(false);
                var run = Task.Run(() => second.Run(stopRun));
                try
                {
                    Assert.True(SpinWait.SpinUntil(() => program.Model.GetItem(((IRSProxyItem)stop).ID) == null, 20000));
                }
                finally
                {
                    stopRun.Set();
                    run.Wait(10000);
                }
            }
        }
    }
}
