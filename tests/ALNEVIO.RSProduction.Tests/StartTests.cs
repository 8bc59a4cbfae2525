using System.Linq;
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
    }
}
