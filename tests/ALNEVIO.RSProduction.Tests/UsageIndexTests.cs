/*
 * Builds one installation with known production and usage data in UsageIndexFixture, then checks
 * UserIndex and RSOEEDataItem figures against numbers worked out by hand from it. The fixture is
 * built through ProgramFixture's Save and New helpers and is shared by the class's tests as an
 * xUnit class fixture. The tests only read it, apart from one that points the usage-index address
 * at its own listener. The tests cover the full index dictionary, one day's data-health item and
 * red-cell rule, the split of production around shifts and work times, the line-protocol bodies
 * sent to InfluxDB, and the unit's OEE item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DataRepositoryShared;
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework;
using ALNEVIO.RSProduction.Framework.Data.Model;
using Xunit;

namespace ALNEVIO.RSProduction.Tests
{
    /// <summary>
    /// An installation with one producing unit: shifts 08-16 on each of the last 35 days, and
    /// yesterday a work time 08-12, six cycles in it, four after it and one at 18:00, a categorized
    /// stop 10:00-10:30, an uncategorized one 14:00-15:00 and a one-minute micro stop at 15:30, a
    /// scrap and a work-time scrap; users with
    /// menu history, report uses in the last four weeks, e-mails, screens, diagnostics and IO interfaces.
    /// </summary>
    public class UsageIndexFixture : ProgramFixture
    {
        /// <summary>
        /// Yesterday carries all the cycles, stops and scraps; the other shift days have shifts
        /// only.
        /// </summary>
        public static readonly DateTime Yesterday = DateTime.Today.AddDays(-1);

        public UsageIndexFixture()
        {
            // The MicroStopLimit of 120 is above the 60-second stop at 15:30, which the OEE test
            // expects StopDuration to leave out.
            Unit = Save("RSProducingUnit", ("Name", "Press 1"), ("MicroStopLimit", 120.0));
            for (int day = 1; day <= 35; day++)
                Save("RSShiftInstance", ("IntervalStart", DateTime.Today.AddDays(-day).AddHours(8)), ("IntervalEnd", DateTime.Today.AddDays(-day).AddHours(16)), ("ProducingUnit", Unit));
            WorkTime = Save("RSWorkTime", ("IntervalStart", Yesterday.AddHours(8)), ("IntervalEnd", Yesterday.AddHours(12)), ("ProducingUnit", Unit));
            // For i from 0 to 5 this gives cycles at 09:00 to 09:05, inside the 08-12 work time.
            // For i from 6 to 9 it gives 13:06 to 13:09, inside the shift but after the work time.
            for (int i = 0; i < 10; i++)
                Save("RSCycle", ("TimeStamp", Yesterday.AddHours(i < 6 ? 9 : 13).AddMinutes(i)), ("Quantity", 1.0), ("ProducingUnit", Unit));
            // The 18:00 cycle lies outside the 08-16 shift, which brings the day to eleven units.
            Save("RSCycle", ("TimeStamp", Yesterday.AddHours(18)), ("Quantity", 1.0), ("ProducingUnit", Unit));
            var reason = Save("StopReason", ("Name", "Tool change"));
            // The stops total 1800 + 3600 + 60 = 5460 seconds. Only this first one has a reason,
            // and only it falls inside the work time.
            Save("RSCategorizedStop", ("IntervalStart", Yesterday.AddHours(10)), ("IntervalEnd", Yesterday.AddHours(10.5)), ("ProducingUnit", Unit), ("StopReason", reason));
            Save("RSCategorizedStop", ("IntervalStart", Yesterday.AddHours(14)), ("IntervalEnd", Yesterday.AddHours(15)), ("ProducingUnit", Unit));
            Save("RSCategorizedStop", ("IntervalStart", Yesterday.AddHours(15.5)), ("IntervalEnd", Yesterday.AddHours(15.5).AddMinutes(1)), ("ProducingUnit", Unit));
            var scrapReason = Save("ScrapReason", ("Name", "Crack"), ("Color", "#FF0000"), ("Constant", 1.0), ("Factor", 0.5));
            // The unit scrap of 2 at 09:30 and the work-time scrap of 3 both fall within the work
            // time. That gives the work time 5 scrapped units, while the unit's total is 2.
            Save("RSProducingUnitScrap", ("TimeStamp", Yesterday.AddHours(9.5)), ("Quantity", 2.0), ("ProducingUnit", Unit), ("ScrapReason", scrapReason), ("AddedBySignal", true));
            Save("WorkTimeScrap", ("TimeStamp", Yesterday.AddHours(11)), ("Quantity", 3.0), ("ProducingUnitWorkTime", WorkTime), ("ScrapReason", scrapReason));

            var reports = Save("Page", ("PageType", 11));
            var other = Save("Page", ("PageType", 5));
            var report = Save("RSMenuItem", ("Page", reports), ("OperatorToolsEnabled", false));
            var form = Save("RSMenuItem", ("Page", other), ("OperatorToolsEnabled", false));
            // Built with CreateNew rather than Save, so a part can be added to its list before the
            // first save.
            dynamic shared = Model.CreateNew(RSEntityTypes.RSMenuItem);
            shared.Page = reports;
            shared.Parts.Add(Save("RSPart", ("Name", "Part")));
            Model.Save((IRSProxyItem)shared);
            var anna = Save("RSUser", ("UserName", "Anna"));
            var bo = Save("RSUser", ("UserName", "Bo"));
            // This user gets a fixed ID before saving. Both it and Anna open the same menu a day
            // ago, yet UsersLookingAtReports is expected to be 1.
            var excluded = New("RSUser");
            excluded.ID = new Guid("0b413a15-1dce-4e48-8cbb-108102c632d5");
            Model.Save((IRSProxyItem)excluded);
            Save("MenuEvent", ("TimeStamp", RSDateTime.Now.AddDays(-1)), ("Menu", report), ("User", anna));
            Save("MenuEvent", ("TimeStamp", RSDateTime.Now.AddDays(-2)), ("Menu", form), ("User", anna));
            Save("MenuEvent", ("TimeStamp", RSDateTime.Now.AddDays(-30)), ("Menu", form), ("User", bo));
            Save("MenuEvent", ("TimeStamp", RSDateTime.Now.AddDays(-1)), ("Menu", report), ("User", excluded));
            // The report is used on Thursday of each of the last four weeks, the shared menu in two of them.
            foreach (int week in new[] { 1, 2, 3, 4 })
                Save("MenuEvent", ("TimeStamp", DateTime.Today.AddDays(4 - (int)DateTime.Today.DayOfWeek - 7 * week).AddHours(12)), ("Menu", report));
            foreach (int week in new[] { 1, 3 })
                Save("MenuEvent", ("TimeStamp", DateTime.Today.AddDays(4 - (int)DateTime.Today.DayOfWeek - 7 * week).AddHours(12)), ("Menu", (IRSProxyItem)shared));

            Save("AutoEmail", ("Recipient", Save("Recipient", ("Addresses", "a@example.com;b@example.com"))));
            Save("AutoEmail", ("Recipient", Save("Recipient", ("Addresses", "b@example.com;c@example.com"))));
            Save("AutoPrintOut");
            Save("InfoScreen");
            Save("RSScreen", ("OfficeToolsView", new RSXAMLString { Value = "<Grid/>" }));
            // Clicks of 5 and 7 add up to the expected OperatorToolsActivity of 12.
            Save("PageDiagnostic", ("OperatorToolsClicks", 5));
            Save("PageDiagnostic", ("OperatorToolsClicks", 7));
            Save("RSIOInterface", ("IOInterfaceModel", "RSIoT-4"), ("LastContact", DateTime.Now));
            Save("RSIOInterface", ("IOInterfaceModel", "RSIOT old"), ("LastContact", DateTime.Now.AddDays(-30)));
            Save("RSIOInterface", ("IOInterfaceModel", "PLC"), ("LastContact", DateTime.Now));
            // With four potential measure points and one producing unit, PotentialOfFullFactory is
            // 1 / 4 = 25 percent.
            Environment.Installation.PotentialMeasurePoints = 4;
        }

        public IRSProxyItem Unit { get; }
        public IRSProxyItem WorkTime { get; }
    }

    public class UsageIndexTests : IClassFixture<UsageIndexFixture>
    {
        private readonly UsageIndexFixture _program;

        public UsageIndexTests(UsageIndexFixture program)
        {
            _program = program;
        }

        [Fact]
        public void TheIndexHasEveryFigureComputedFromTheModel()
        {
            // The whole dictionary is compared sorted by key, so any figure added to or dropped
            // from the index fails the test.
            var index = new UserIndex(_program.Environment).GetAllIndexData();

            // TotalScheduledTime is seven of the daily eight-hour shifts. The values 85.7 and
            // 100.0 equal 6/7 and 7/7 as percentages with one decimal.
            var expected = new Dictionary<string, object>
            {
                ["UniqueEmailRecipients"] = 3, ["UsersLookingAtReports"] = 1, ["RegularlyUsedReports"] = 1, ["InfoScreens"] = 1,
                ["SavedReports"] = 1, ["AutoEmails"] = 2, ["AutoPrintOuts"] = 1, ["OfficeToolsUniqueActiveUsers"] = 1,
                ["OfficeToolsAllUsers"] = 2, ["OfficeToolsActivity"] = 2, ["OperatorToolsActivity"] = 12.0, ["TotalScheduledTime"] = 7 * 8 * 3600.0,
                ["ActivatedFeatures"] = 100.0, ["IoTDevicesCollectingData"] = 50.0, ["HasCustomAdaptation"] = false, ["HasCustomIntegration"] = false,
                ["ActiveMeasurepoints__OfLicenseMax"] = 100.0, ["ActiveScreens_OfLicenseMax"] = 10.0, ["PotentialOfFullFactory"] = 25.0,
                ["TotalProducingUnits"] = 1, ["ACT"] = "", ["Energy"] = "", ["Andon"] = "",
                ["ProducedWithoutWorktime"] = 85.7, ["NoWorktimeStopDuration"] = 85.7, ["ProducedOutsideSchedule"] = 100.0, ["UncategorizedStopTime"] = 85.7
            };
            Assert.Equal(expected.OrderBy(e => e.Key), index.OrderBy(e => e.Key));
        }

        [Fact]
        public void ADayIsRedWhenItsShareIsAboveTenAndAtMostAThousandPercent()
        {
            var index = new UserIndex(_program.Environment);
            dynamic health = index.CalculateDataHealthItem(index.GetOEEForDataHealth(UsageIndexFixture.Yesterday, DateTime.Today, _program.Unit),
                index.GetProductionDayIntervals(UsageIndexFixture.Yesterday, DateTime.Today, _program.Unit));

            // For yesterday, four cycles fall in the shift without a work time. The 14:00 and
            // 15:30 stops outside the work time make 3660 seconds, but only the hour-long one
            // counts as uncategorized. Total stop time, 5400, leaves out the micro stop.
            Assert.Equal(4.0, (double)health.ProducedWithoutWorktime);
            Assert.Equal(3660.0, (double)health.NoWorkTimeStopDuration);
            Assert.Equal(0.0, (double)health.ProducedOutsideSchedule);
            Assert.Equal(3600.0, (double)health.UncategorizedStopTime);
            Assert.Equal(5400.0, (double)health.TotalStopTime);
            Assert.Equal(1, (int)health.NumberOfReasonsTotal);
            // The cases read as the first number taken as a percentage of the second. 1 of 20 is 5
            // and 3 of 20 is 15; 10 of 1 is 1000 and 11 of 1 is 1100. A second number of zero
            // gives false.
            Assert.False(index.CalculateRedCell(5, 0));
            Assert.False(index.CalculateRedCell(1, 20));
            Assert.True(index.CalculateRedCell(3, 20));
            Assert.True(index.CalculateRedCell(10, 1));
            Assert.False(index.CalculateRedCell(11, 1));
        }

        [Fact]
        public void ProductionIsSplitIntoInShiftWithoutWorkTimeAndOutsideTheSchedule()
        {
            // The interval spans the whole of yesterday.
            var day = new ProductionDataInterval { ProducingUnit = _program.Unit, IntervalStart = UsageIndexFixture.Yesterday, IntervalEnd = DateTime.Today };

            dynamic split = new UserIndex(_program.Environment).CalculateProductionOutsideOrderOnSchedule(new List<ProductionDataInterval> { day });

            // Of yesterday's eleven units, the four at 13:06 to 13:09 are in the shift without a
            // work time, and the one at 18:00 is outside the schedule.
            Assert.Equal(4.0, (double)split.ProducedWithoutWorktime);
            Assert.Equal(1.0, (double)split.ProducedOutsideSchedule);
            // An interval from 17:00 to 19:00 holds only the 18:00 cycle, so it alone counts as
            // outside the schedule.
            var evening = new ProductionDataInterval { ProducingUnit = _program.Unit, IntervalStart = UsageIndexFixture.Yesterday.AddHours(17), IntervalEnd = UsageIndexFixture.Yesterday.AddHours(19) };
            Assert.Equal(1.0, (double)new UserIndex(_program.Environment).CalculateProductionOutsideOrderOnSchedule(new List<ProductionDataInterval> { evening }).ProducedOutsideSchedule);
        }

        [Fact]
        public void TheIndexIsWrittenToInfluxAsTheCommentsSay()
        {
            int port = ProgramFixture.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var bodies = new List<string>();
            // Four requests are expected, one per dictionary entry, and each is answered with 204.
            var serve = Task.Run(() =>
            {
                for (int i = 0; i < 4; i++)
                {
                    var context = listener.GetContext();
                    using (var reader = new StreamReader(context.Request.InputStream))
                        bodies.Add(reader.ReadToEnd());
                    context.Response.StatusCode = 204;
                    context.Response.Close();
                }
            });
            // Changes the shared fixture's settings so that the index goes to the local listener.
            _program.Environment.Settings.UsageIndex.Address = "http://127.0.0.1:" + port;

            // A true boolean becomes Data=1 with a bool=True tag, a non-empty string becomes
            // Data=1, an empty string Data=0, and a number keeps its own value. Every line carries
            // the installation tag 1001.
            new UserIndex(_program.Environment).SendDataToInflux(new Dictionary<string, object> { ["Flag"] = true, ["Name"] = "x", ["Empty"] = "", ["Count"] = 2.5 });
            serve.Wait(5000);
            listener.Stop();

            Assert.Equal(4, bodies.Count);
            Assert.StartsWith("Flag,installation=1001,bool=True Data=1 ", bodies[0]);
            Assert.StartsWith("Name,installation=1001 Data=1 ", bodies[1]);
            Assert.StartsWith("Empty,installation=1001 Data=0 ", bodies[2]);
            Assert.StartsWith("Count,installation=1001 Data=2.5 ", bodies[3]);
        }

        [Fact]
        public void TheOeeFiguresComeFromShiftsStopsCyclesScrapsAndWorkTimes()
        {
            // The full day from yesterday to today, with both flags false.
            var oee = RSOEEDataItem.GetRSOEEDataItem(_program.Unit, UsageIndexFixture.Yesterday, DateTime.Today, false, false);

            Assert.Equal(8 * 3600.0, oee.ScheduledDuration_data);
            // Total stop time includes the 60-second micro stop and StopDuration leaves it out.
            // The no-work-time part is the 14:00 and 15:30 stops, 3600 + 60.
            Assert.Equal(5460.0, oee.TotalStopTimeDuration_data);
            Assert.Equal(5400.0, oee.StopDuration_data);
            Assert.Equal(3660.0, oee.NoWorkTimeStopDuration_data);
            Assert.Equal(11.0, oee.ProducedUnits_Total_data);
            Assert.Equal(2.0, oee.ScrappedUnits_Total_data);
            // Approved units are the 11 produced less the unit's 2 scrapped.
            Assert.Equal(9.0, oee.ApprovedUnits_Total_data);
            var workTime = oee.CalculatedWorkTimes.Single();
            // The 08-12 work time loses the 30-minute stop with a reason. The same figure is read
            // back through the saved work time's own OEE property.
            Assert.Equal(4 * 3600.0 - 1800, workTime.ProductionTimeDuration_data);
            Assert.Equal(6.0, workTime.ProducedUnits_Total_data);
            Assert.Equal(5.0, workTime.ScrappedUnits_Total_data);
            Assert.Equal(4 * 3600.0 - 1800, (double)((dynamic)_program.WorkTime).OEE.ProductionTimeDuration_data);

            // From 12:00 with the first flag true, four hours of shift remain and four units are
            // counted. These are the 13:06 to 13:09 cycles but not the 18:00 one, which the
            // full-day call includes. No work time is calculated.
            var evening = RSOEEDataItem.GetRSOEEDataItem(_program.Unit, UsageIndexFixture.Yesterday.AddHours(12), DateTime.Today, true, false);
            Assert.Equal(4 * 3600.0, evening.ScheduledDuration_data);
            Assert.Equal(4.0, evening.ProducedUnits_Total_data);
            Assert.Empty(evening.CalculatedWorkTimes);
        }
    }
}
