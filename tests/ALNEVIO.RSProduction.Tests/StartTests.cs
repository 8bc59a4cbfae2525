/*
 * Checks program start-up in three cases: a fresh installation, a second program whose
 * installation carries a licence key that cannot be used, and stop maintenance running at start.
 * Log lines are counted through ProgramFixture.LogLines before and after each step, so lines left
 * by earlier runs do not disturb the counts. Each test builds its own ProgramFixture, and the
 * second and third also start a RunningProgram on the same settings file.
 */
using System;
using DataRepositoryShared;
using ALNEVIO.RSProduction.Framework.Data.Model;
using Xunit;

namespace ALNEVIO.RSProduction.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheProgramLoadsTheInstallationLoadsTheLicenceAndStopsCleanly()
        {
            int unlicensed = ProgramFixture.LogLines("[LoadLicenseEnvelope] The installation has no license.");
            using (var program = new ProgramFixture())
            {
                Assert.Equal("Framework initialized.", program.Environment.FrameworkInitializedMessage.Message);
                Assert.Null(program.Environment.FrameworkInitializedMessage.Error);
                Assert.Equal("Administrator", program.Environment.CurrentUser.Caption);
                Assert.Equal(1001L, (long)program.Environment.Installation.InstallationID);
                Assert.NotEmpty(program.Model.GetItems(RSEntityTypes.RSLanguage));
                Assert.Equal(unlicensed + 1, ProgramFixture.LogLines("[LoadLicenseEnvelope] The installation has no license."));
            }
        }

        [Fact]
        public void ARefusedLicenceKeyIsLoggedAndTheStartGoesOn()
        {
            using (var program = new ProgramFixture())
            {
                IRSProxyItem installation = program.Environment.Installation;
                // Three arbitrary bytes in Base64 give a key that is present but, as asserted
                // below, not a valid licence.
                string key = Convert.ToBase64String(new byte[] { 1, 2, 3 });
                ((dynamic)installation).LicenseKey = key;
                program.Model.Save(installation);
                // Waits until the hub stub's record of the installation holds the key, so that the
                // second program loads it.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => program.Stubs.Hub.Record(installation.ID).ToString().Contains(key), 5000));
                int refused = ProgramFixture.LogLines("[SendFrameworkInitializedMessage] Unhandled exception: The licence cipher is not available.");

                using (var second = new RunningProgram(program.SettingsFile))
                {
                    // The failure is logged once as an unhandled exception. The second program
                    // still starts, and it reports no valid key.
                    Assert.Equal(refused + 1, ProgramFixture.LogLines("[SendFrameworkInitializedMessage] Unhandled exception: The licence cipher is not available."));
                    Assert.False(second.Environment.LicenseHandler.ValidLicenseKeyIsInstalled);
                }
            }
        }

        [Fact]
        public void TheStartRunsTheStopMaintenance()
        {
            using (var program = new ProgramFixture())
            {
                var unit = program.Save("RSProducingUnit");
                // This stop has a unit but no interval. Starting another program removes it from
                // the model within twenty seconds.
                IRSProxyItem stop = program.Save("RSCategorizedStop", ("ProducingUnit", unit));

                using (new RunningProgram(program.SettingsFile))
                    Assert.True(System.Threading.SpinWait.SpinUntil(() => program.Model.GetItem(stop.ID) == null, 20000));
            }
        }
    }
}
