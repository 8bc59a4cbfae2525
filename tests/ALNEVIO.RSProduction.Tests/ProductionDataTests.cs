/*
 * Tests the data extractor's scrap, stop and scheduled time figures against a UsageIndexFixture
 * seeded with data for yesterday. The fixture is shared within this class only and also gives the
 * extractor, the model and the producing unit. Every expected number comes from that seeding.
 */
using System;
using System.Linq;
using Unity;
using ALNEVIO.RSProduction.Framework.Data.Model;
using Xunit;

namespace ALNEVIO.RSProduction.Tests
{
    public class ProductionDataTests : IClassFixture<UsageIndexFixture>
    {
        private readonly UsageIndexFixture _program;
        private static readonly DateTime Yesterday = UsageIndexFixture.Yesterday;

        public ProductionDataTests(UsageIndexFixture program)
        {
            _program = program;
        }

        private IDataExtractor Extractor => _program.Model.DataExtractor;

        [Fact]
        public void ScrapsAreTheUnitScrapsAndTheWorkTimeScrapsByProductionTime()
        {
            var day = Extractor.GetScraps(_program.Unit, Yesterday, DateTime.Today, _program.Model);
            var late = Extractor.GetScraps(_program.Unit, Yesterday.AddHours(10), Yesterday.AddHours(12), _program.Model);

            // Over the whole day there are two scrap rows, 1.5 and 2.0, both for the reason Crack,
            // and the second is dated at 11:00.
            Assert.Equal(new[] { 1.5, 2.0 }, day.Select(r => r.DataPoint));
            Assert.Equal(new[] { "Crack", "Crack" }, day.Select(r => r.GroupCaption));
            Assert.Equal(Yesterday.AddHours(11), day[1].Date);
            // DisplayPoint drops a trailing ".0", so 2.0 shows as "2".
            Assert.Equal(new[] { "1.5", "2" }, day.Select(r => r.DisplayPoint));
            // For the 10:00 to 12:00 window only a share of the 2.0 row counts: 2.0 × 5400 / 12600
            // ≈ 0.857, checked to six decimal places.
            Assert.Equal(2.0 * 5400 / 12600, late.Single().DataPoint, 6);
        }

        [Fact]
        public void ScrapsByCategoryGiveOneRowPerReason()
        {
            var all = Extractor.GetScrapsByCategory(_program.Unit, Yesterday, DateTime.Today, _program.Model);
            var bySignal = Extractor.GetScrapsByCategory(_program.Unit, Yesterday, DateTime.Today, _program.Model, true);

            // One row per reason sums 1.5 + 2.0 = 3.5 under Crack with sort key 4; with the flag
            // set only the 1.5 remains.
            Assert.Equal(3.5, all.Single().DataPoint);
            Assert.Equal("Crack", all.Single().GroupCaption);
            Assert.Equal(4, all.Single().GroupSortKey);
            Assert.Equal(1.5, bySignal.Single().DataPoint);

            var unit = _program.Save("RSProducingUnit", ("Name", "Press 2"));
            _program.Save("RSProducingUnitScrap", ("TimeStamp", Yesterday.AddHours(9)), ("Quantity", 4.0), ("ProducingUnit", unit));
            // Casting to object binds the call statically; a scrap without a reason still gives
            // one row, with a null caption and the full 4.0.
            var withoutReason = Extractor.GetScrapsByCategory((object)unit, Yesterday, DateTime.Today, _program.Model).Single();
            Assert.Null(withoutReason.GroupCaption);
            Assert.Equal(4.0, withoutReason.DataPoint);
        }

        [Fact]
        public void StopAndScheduledTimeComeFromTheOeeFigures()
        {
            // Ninety minutes of stop time and eight hours of scheduled time for the seeded day.
            Assert.Equal(TimeSpan.FromMinutes(90), Extractor.GetStopTime(_program.Unit, _program.Model, Yesterday, DateTime.Today));
            Assert.Equal(TimeSpan.FromHours(8), Extractor.GetScheduledTime(_program.Unit, _program.Model, Yesterday, DateTime.Today));
        }
    }
}
