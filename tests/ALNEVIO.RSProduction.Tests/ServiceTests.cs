/*
 * Exercises the configuration, security, time-series, metrics and NPS services against a program
 * stood up by ProgramFixture. Services are resolved from its Unity container, and model items are
 * created through its dynamic New and Save helpers. Most tests share one fixture through the
 * Program collection, so items they save stay in the model for later tests. Tests that count model
 * items or stop the stub servers build their own ProgramFixture instead. Background work is
 * awaited with SpinWait.SpinUntil and a timeout. The InfluxDB test uses a local HttpListener so it
 * can read the raw requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DataRepositoryShared;
using Unity;
using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Services;
using Xunit;

namespace ALNEVIO.RSProduction.Tests
{
    /// <summary>
    /// Tests in the Program collection run one after another and receive the same ProgramFixture
    /// instance.
    /// </summary>
    [Collection("Program")]
    public class ServiceTests
    {
        private readonly ProgramFixture _program;

        public ServiceTests(ProgramFixture program)
        {
            _program = program;
        }

        private IDataModel Model => _program.Model;

        [Fact]
        public void TheConfigurationChecksFailAndPassWithTheModel()
        {
            // A fresh program is needed because the expected results assume an installation with
            // no producing unit, SNI or schedule template, which the shared fixture may no longer
            // have.
            using (var program = new ProgramFixture())
            {
                var model = program.Model;
                var config = program.Container.Resolve<IConfigService>();
                var scheduling = new SchedulingExistsValidator(model, program.Environment, ConfigurationSections.Global);
                // With an empty section list the checks come back as four results in a fixed
                // order. The scheduling validator on its own reports only the missing schedule
                // template.
                Assert.Equal(new[] { "No measure points", "", "", "No SNI" }, config.ValidateConfiguration(new ConfigurationSections[0]).Select(r => r.ResultDescription));
                Assert.Equal(new[] { "No RSScheduleTemplates" }, config.ValidateConfiguration(scheduling).Select(r => r.ResultDescription));

                // The unit is saved without a name and the installation caption is blanked, so the
                // second round of checks moves from missing items to incomplete ones.
                dynamic unit = program.New("RSProducingUnit");
                model.Save((IRSProxyItem)unit);
                program.Environment.Installation.SNI = "12345";
                program.Environment.Installation.Name = "";
                model.Save((IRSProxyItem)program.New("RSScheduleTemplate"));

                Assert.Equal(new[] { "", "Measure points without name", "No caption", "" }, config.ValidateConfiguration(new ConfigurationSections[0]).Select(r => r.ResultDescription));
                Assert.Equal(new[] { "No caption", "" }, config.ValidateConfiguration(ConfigurationSections.Installation).Select(r => r.ResultDescription));
                Assert.True(config.ValidateConfiguration(scheduling).Single().IsValid);
                Assert.False(config.ConfigurationsAreValid(ConfigurationSections.EquipmentSettings));

                // Naming the unit and the installation is enough for every section to pass and for
                // MissingConfig to turn false.
                unit.Name = "Press 1";
                program.Environment.Installation.Name = "Plant";
                Assert.True(config.ConfigurationsAreValid());
                Assert.False(config.MissingConfig());
            }
        }

        [Fact]
        public void OperatorToolSettingsComeFromThePageTheStoreOrTheUnit()
        {
            var config = _program.Container.Resolve<IConfigService>();
            dynamic shared = _program.New("RSOperatorToolsConfiguration"), onPage = _program.New("RSOperatorToolsConfiguration");
            shared.Key = "Threshold";
            shared.Value = "10";
            Model.Save((IRSProxyItem)shared);
            onPage.Key = "Threshold";
            onPage.Value = "20";
            Model.Save((IRSProxyItem)onPage);
            // The override ties the shared setting to the unit with a value of its own. Threshold
            // is now held in three places: the stored item (10), the page (20) and the unit
            // override (30).
            dynamic page = _program.New("Page"), unit = _program.New("RSProducingUnit"), overrides = _program.New("ConfigOverride");
            page.Configurations.Add((IRSProxyItem)onPage);
            Model.Save((IRSProxyItem)page);
            Model.Save((IRSProxyItem)unit);
            overrides.ProducingUnit = unit;
            overrides.Configuration = shared;
            overrides.Value = "30";
            Model.Save((IRSProxyItem)overrides);

            // With a page the page's own configuration wins. With neither page nor unit the stored
            // item is used, and with a unit its override is used. A key found nowhere gives an
            // empty string rather than null.
            Assert.Equal("20", config.GetConfigValue(page, "Threshold", null));
            Assert.Equal("10", config.GetConfigValue(null, "Threshold", null));
            Assert.Equal("30", config.GetConfigValue(null, "Threshold", unit));
            Assert.Equal("", config.GetConfigValue(null, "Unknown", null));

            // Setting a value changes the existing shared item in place, while an unknown key is
            // not created.
            config.SetConfigValue("Threshold", "15");
            config.SetConfigValue("Unknown", "1");
            Assert.Equal("15", (string)shared.Value);
            Assert.DoesNotContain(Model.GetItems(RSEntityTypes.RSOperatorToolsConfiguration), c => ((dynamic)c).Key == "Unknown");
        }

        [Fact]
        public void AccessRightsFollowTheUsersGroupsAndFeatures()
        {
            var security = _program.Container.Resolve<ISecurityService>();
            dynamic user = _program.New("RSUser"), group = _program.New("UserGroup");
            Model.Save((IRSProxyItem)user);
            group.Users.Add((IRSProxyItem)user);
            Model.Save((IRSProxyItem)group);
            // Creates and saves a menu item whose Users and UserGroups lists hold the given user
            // and group. Passing null leaves that list empty.
            IRSProxyItem Menu(IRSProxyItem allowedUser, IRSProxyItem allowedGroup)
            {
                dynamic menu = Model.CreateNew(RSEntityTypes.RSMenuItem);
                if (allowedUser != null) menu.Users.Add(allowedUser);
                if (allowedGroup != null) menu.UserGroups.Add(allowedGroup);
                Model.Save((IRSProxyItem)menu);
                return menu;
            }
            // forAdministrator is limited to the program's current user, not to the user created
            // above.
            IRSProxyItem open = Menu(null, null), byUser = Menu(user, null), byGroup = Menu(null, group), forAdministrator = Menu(_program.Environment.CurrentUser, null);

            // The one-argument overload is asserted readable even on a menu limited to the new
            // user.
            Assert.True(security.GetUserRights(byUser).CanRead);
            Assert.True(security.GetUserRights(user, open).CanExecute);
            Assert.True(security.GetUserRights(user, byUser).CanWrite);
            // Membership in the group is enough to read a menu limited to that group.
            Assert.True(security.GetUserRights(user, byGroup).CanRead);
            Assert.False(security.GetUserRights(user, forAdministrator).CanRead);
            Assert.True(security.GetUserRights(user, _program.Environment.Installation).CanWrite);

            var features = _program.Environment.ProductFeatureHandler;
            IRSProxyItem feature = _program.Save("ProductFeature", ("Name", "Hidden")), part = _program.Save("RSPart");
            dynamic hidden = Model.CreateNew(RSEntityTypes.RSMenuItem);
            hidden.Parts.Add(part);
            hidden.Features.Add(feature);
            Model.Save((IRSProxyItem)hidden);
            // Setting FeaturePreviewTest to a saved preview's ID makes the menu tied to the Hidden
            // feature unreadable.
            features.FeaturePreviewTest = ((IRSProxyItem)_program.Save("ProductFeaturePreview")).ID;
            try
            {
                Assert.False(security.GetUserRights((IRSProxyItem)hidden).CanRead);
            }
            finally
            {
                // The feature handler belongs to the shared fixture, so the preview is cleared
                // even when the assertion fails.
                features.FeaturePreviewTest = Guid.Empty;
            }
        }

        [Fact]
        public void InfluxDbGetsTheLineProtocolOfTheValues()
        {
            int port = ProgramFixture.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var requests = new List<string>();
            // Answers exactly three requests, the first two with 204 and the third with 500. For
            // each it records the path with query, the Authorization header and the body. The list
            // is read only after the task has been waited on.
            var serve = Task.Run(() =>
            {
                for (int i = 0; i < 3; i++)
                {
                    var context = listener.GetContext();
                    using (var reader = new StreamReader(context.Request.InputStream))
                        requests.Add(context.Request.Url.PathAndQuery + "\n" + context.Request.Headers["Authorization"] + "\n" + reader.ReadToEnd());
                    context.Response.StatusCode = i < 2 ? 204 : 500;
                    context.Response.Close();
                }
            });
            // Points at the listener with a token, bucket and org, which must appear in the write
            // URL and the Token header checked below.
            var influx = new InfluxDBTimeSeriesService("http://127.0.0.1:" + port, "token", "bucket", "org");
            var time = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);

            influx.AddValue(time, 1.5, "Usage", "installation", "1001", "bool", "True");
            influx.AddValues(new[] { new DataLogValue(time, 2), new DataLogValue(time.AddSeconds(1), 3) }, "Devices");
            // The third request gets a 500, which AddValue surfaces as an exception of the exact
            // type Exception.
            Assert.Throws<Exception>(() => influx.AddValue(time, 4, "Refused"));
            serve.Wait(5000);
            listener.Stop();

            // The extra string pairs become tags after the measurement name, and the value becomes
            // the Data field. The timestamp is in nanoseconds: the test time is 1714557600 seconds
            // after the Unix epoch, multiplied by 10^9.
            Assert.Equal("/api/v2/write?org=org&bucket=bucket&precision=ns\nToken token\nUsage,installation=1001,bool=True Data=1.5 1714557600000000000" + System.Environment.NewLine, requests[0]);
            // A batch is sent as one request with one line per value. Splitting on the first two
            // newlines skips the path and header lines and leaves the body.
            Assert.Equal("Devices Data=2 1714557600000000000" + System.Environment.NewLine + "Devices Data=3 1714557601000000000" + System.Environment.NewLine, requests[1].Split('\n', 3)[2]);
        }

        [Fact]
        public void TimeSeriesValuesAddedAtTheHubComeBack()
        {
            var series = _program.Container.Resolve<ITimeSeriesService>();
            var time = DateTime.Now.AddMinutes(-5);
            // Two press values and one oven value share the power dimension. Queries by both
            // dimensions therefore see two values, and queries by power alone see two series.
            series.AddValue(time, 1.5, "press", "power");
            series.AddValue(time.AddMinutes(1), 2.5, "press", "power");
            series.AddValue(time, 9, "oven", "power");

            // Values reach the hub asynchronously, so the test waits up to ten seconds for both to
            // become readable.
            Assert.True(SpinWait.SpinUntil(() => series.GetValues(time.AddMinutes(-1), DateTime.Now, "press", "power").Count() == 2, 10000));
            Assert.Equal(new[] { 1.5, 2.5 }, series.GetValues(time.AddMinutes(-1), DateTime.Now, "press", "power").Select(v => v.Value));
            // Times are compared in the sortable format, which is to the second.
            Assert.Equal(time.ToString("s"), series.GetValues(time.AddMinutes(-1), DateTime.Now, "press", "power").First().Time.ToString("s"));
            // Results are sorted by their first dimension, so index 0 is oven and index 1 is
            // press.
            var logs = series.GetDataLogResults(time.AddMinutes(-1), DateTime.Now, "power").OrderBy(r => r.Dimensions[0]).ToList();
            Assert.Equal(new[] { "oven", "press" }, logs.Select(r => r.Dimensions[0]));
            Assert.Equal(2, logs[1].Values.Count);
            // Without a range, the empty result for press is one entry with no values. A range
            // starting an hour after the data gives no entry at all.
            Assert.Empty(series.GetEmptyDataLogResults("press").Single().Values);
            Assert.Empty(series.GetEmptyDataLogResults(time.AddHours(1), time.AddHours(2), "press"));
            // The hash from a data-log result selects that series alone, here the oven's single
            // value of 9.
            Assert.Equal(new[] { 9.0 }, series.GetDataLogValues(time.AddMinutes(-1), DateTime.Now, logs[0].Hash).Values.Select(v => v.Value));
        }

        [Fact]
        public void TimeSeriesCallsFailWhileTheHubIsDownAndValuesAddedMeanwhileArriveLater()
        {
            // Uses its own program because it stops the stub servers, which would break the shared
            // fixture.
            using (var program = new ProgramFixture())
            {
                var series = program.Container.Resolve<ITimeSeriesService>();
                var time = DateTime.Now.AddMinutes(-5);
                // Counts the existing [AddValues] log lines first, so that only lines written
                // during this test are compared.
                int failedSends = ProgramFixture.LogLines("[AddValues]");
                program.Stubs.Stop();
                // Adding does not throw while the hub is down. Reading does, with a WebException,
                // and the failed send appears as a new [AddValues] log line.
                series.AddValue(time, 4.5, "kiln", "power");

                Assert.Throws<WebException>(() => series.GetValues(time.AddMinutes(-1), DateTime.Now, "kiln", "power"));
                Assert.True(SpinWait.SpinUntil(() => ProgramFixture.LogLines("[AddValues]") > failedSends, 10000));
                // A new stub host on the same URL, loaded with the installation file and given
                // this program's data store ID, lets the held-back value arrive. It is stopped in
                // finally, so it does not outlive the test even when the wait fails.
                var restarted = Stubs.Servers.StubHost.Start(program.Stubs.Url, Path.Combine(AppContext.BaseDirectory, "installation.json"));
                restarted.Hub.Model(program.Container.Resolve<DataRepositoryShared.Syncronization.IDataStore>().ID);
                try
                {
                    Assert.True(SpinWait.SpinUntil(() => series.GetValues(time.AddMinutes(-1), DateTime.Now, "kiln", "power").Count() == 1, 10000));
                }
                finally
                {
                    restarted.Stop();
                }
            }
        }

        [Fact]
        public void TheMetricsClientPostsAndQueriesNothingWithoutAnEnergyLicence()
        {
            var metrics = _program.Container.Resolve<IIOMetricServiceClient>();
            dynamic quantity = _program.New("PhysicalQuantity");
            quantity.Name = "Power";
            dynamic metric = _program.New("IOMetric");
            metric.PhysicalQuantity = quantity;

            // The measure is added without error, yet without an energy licence both queries come
            // back empty.
            metrics.AddMeasure((object)metric, DateTime.Now, 12.5);

            Assert.Equal("", metrics.GetMeasuresByQueryAsync("from(bucket: \"1001\")").Result);
            Assert.Empty(metrics.QueryMeasurementAsync("Power", "Data", DateTime.Now.AddHours(-1), DateTime.Now));
            // The JSON parser is reached through the concrete IOMetricServiceClient. Tags map to a
            // dictionary, and each entry under values maps to a time and a value.
            var parsed = ((IOMetricServiceClient)metrics).DeserializeInfluxJson("[{\"tags\":{\"Metric\":\"m1\"},\"values\":[{\"time\":\"2024-05-01T10:00:00Z\",\"value\":1.5}]}]").Single();
            Assert.Equal("m1", parsed.Tags["Metric"]);
            Assert.Equal(1.5, parsed.Values.Single().Value);
        }

        [Fact]
        public void PendingNpsItemsAreSentAtTheStartAndMarkedOrLeftPendingWhenRefused()
        {
            // Both items are saved as unsent before a program starts. One has a usual e-mail
            // address and a comment, the other an address string the stub server refuses.
            dynamic answered = Model.CreateNew(RSEntityTypes.RSNpsItem), refused = Model.CreateNew(RSEntityTypes.RSNpsItem);
            answered.Email = "user@example.com";
            answered.Score = 9;
            answered.Comment = "Good";
            Model.Save((IRSProxyItem)answered);
            refused.Email = "no address";
            refused.Score = 3;
            Model.Save((IRSProxyItem)refused);

            // Starting a second program on the same settings file triggers the send at start-up.
            // The wait allows up to twenty seconds.
            using (new RunningProgram(_program.SettingsFile))
            {
                Assert.True(SpinWait.SpinUntil(() => (bool)answered.SentToServer, 20000));
                Assert.Contains(_program.Stubs.Nps.Responses, r => r.Score == 9 && r.Comment == "Good");
                // The refused item stays unsent rather than being marked.
                Assert.False((bool)refused.SentToServer);
            }
        }
    }
}
