/*
 * Drives StopVerificationService against the shared program. Each test saves its own producing
 * unit and categorized stops two days back, runs the service, and then reads the stops' Disabled
 * flag and interval fields to see what was removed, trimmed or clamped. Maintenance runs within a
 * change budget. Once started, the service also reverts edits that would make a stop invalid, or
 * removes the stop when the edit comes from another client. Distinct unit names keep tests apart,
 * because the shared model still holds stops saved by earlier tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DataRepositoryShared;
using DataRepositoryShared.Syncronization;
using Library.DataProxy.Model;
using Unity;
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.Event;
using Xunit;

namespace ALNEVIO.RSProduction.Tests
{
    [Collection("Program")]
    public class StopVerificationTests
    {
        /// <summary>
        /// Two days back keeps every stop in the past, so only the stop deliberately set to end
        /// ahead of now is clamped.
        /// </summary>
        private static readonly DateTime Day = DateTime.Today.AddDays(-2);
        private readonly ProgramFixture _program;

        public StopVerificationTests(ProgramFixture program)
        {
            _program = program;
        }

        private IDataModel Model => _program.Model;

        private dynamic Save(string typeCaption, params (string Field, object Value)[] values) => _program.Save(typeCaption, values);

        /// <summary>
        /// A null start or end is saved as it is, which lets tests create stops with missing
        /// bounds.
        /// </summary>
        private dynamic Stop(dynamic unit, DateTime? start, DateTime? end, dynamic reason = null)
        {
            return Save("RSCategorizedStop", ("IntervalStart", start), ("IntervalEnd", end), ("ProducingUnit", unit), ("StopReason", reason));
        }

        /// <summary>
        /// Starts a service on the model, log and event dispatcher from the container and runs
        /// maintenance once at once with the given budget. The budget defaults to the service's own
        /// DefaultChangeBudget.
        /// </summary>
        private StopVerificationService Service(int budget = StopVerificationService.DefaultChangeBudget)
        {
            var service = StopVerificationService.Start(Model, _program.Container.Resolve<ILog>(), _program.Container.Resolve<IEventDispatcher>());
            service.StopMaintenance(budget);
            return service;
        }

        [Fact]
        public void InvalidStopsAreRemovedAndStopsFarAheadEndNow()
        {
            dynamic unit = Save("RSProducingUnit", ("Name", "Invalid"));
            // noStart lacks a start, negative ends an hour before it starts, fine is a normal
            // hour, and ahead ends five days from now.
            dynamic noStart = Stop(unit, null, Day.AddHours(9)), negative = Stop(unit, Day.AddHours(10), Day.AddHours(9)),
                fine = Stop(unit, Day.AddHours(7), Day.AddHours(8)), ahead = Stop(unit, Day.AddHours(11), DateTime.Now.AddDays(5));

            Service();

            Assert.True((bool)noStart.Disabled && (bool)negative.Disabled);
            Assert.False((bool)fine.Disabled || (bool)ahead.Disabled);
            // A stop ending in the future has its end moved to the present, checked to within a
            // minute either side.
            Assert.InRange((DateTime)ahead.IntervalEnd, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void DuplicatedSameStartAndOverlappingStopsAreResolved()
        {
            dynamic reason = Save("StopReason", ("Name", "Material"));
            dynamic unit = Save("RSProducingUnit", ("Name", "Overlaps"));
            // Same interval: the stop with a reason is kept, and the one without a reason is
            // disabled.
            dynamic kept = Stop(unit, Day.AddHours(8), Day.AddHours(9), reason), duplicate = Stop(unit, Day.AddHours(8), Day.AddHours(9));
            // Same start: the longer stop is disabled and the shorter one is kept.
            dynamic longer = Stop(unit, Day.AddHours(10), Day.AddHours(11), reason), shorter = Stop(unit, Day.AddHours(10), Day.AddHours(10.5), reason);
            // Overlap: the first stop's end is cut back to the second stop's start at 12:30, and
            // the second is left untouched.
            dynamic first = Stop(unit, Day.AddHours(12), Day.AddHours(13), reason), second = Stop(unit, Day.AddHours(12.5), Day.AddHours(13.5), reason);

            Service();

            Assert.False((bool)kept.Disabled);
            Assert.True((bool)duplicate.Disabled);
            Assert.True((bool)longer.Disabled);
            Assert.False((bool)shorter.Disabled);
            Assert.Equal(Day.AddHours(12.5), (DateTime)first.IntervalEnd);
            Assert.Equal(Day.AddHours(13.5), (DateTime)second.IntervalEnd);
        }

        [Fact]
        public void StopsInsideAProductionCycleAreRemovedOrTrimmed()
        {
            dynamic unit = Save("RSProducingUnit", ("Name", "Cycles"));
            Save("RSWorkTime", ("IntervalStart", Day.AddHours(8)), ("IntervalEnd", Day.AddHours(16)), ("ProducingUnit", unit));
            // The cycle runs from 12:00 to 12:30 inside the work time. A stop wholly within it is
            // disabled. The stop from 12:18 to 12:42 keeps only the part after the cycle, so it
            // now starts at 12:30.
            Save("RSCycle", ("TimeStamp", Day.AddHours(12)), ("LastTimeStamp", Day.AddHours(12.5)), ("ProducingUnit", unit));
            dynamic inside = Stop(unit, Day.AddHours(12.1), Day.AddHours(12.2)), across = Stop(unit, Day.AddHours(12.3), Day.AddHours(12.7));

            Service();

            Assert.True((bool)inside.Disabled);
            Assert.False((bool)across.Disabled);
            Assert.Equal(Day.AddHours(12.5), (DateTime)across.IntervalStart);
        }

        [Fact]
        public void TheChangeBudgetStopsTheWork()
        {
            dynamic unit = Save("RSProducingUnit", ("Name", "Budget"));
            // Each of the three stops ends an hour before it starts, so all are invalid, yet a
            // budget of one lets only one be disabled.
            var stops = Enumerable.Range(0, 3).Select(i => Stop(unit, Day.AddHours(10 + i), Day.AddHours(9 + i))).ToList();

            Service(1);

            Assert.Equal(1, stops.Count(s => (bool)s.Disabled));
        }

        [Fact]
        public void AnInvalidEditIsRevertedToTheOldValueOrTheStopIsRemoved()
        {
            // The service is started before the stop exists, so the edits below are handled by its
            // change checks rather than by a maintenance pass.
            Service();
            dynamic unit = Save("RSProducingUnit", ("Name", "Edits"));
            dynamic stop = Stop(unit, Day.AddHours(8), Day.AddHours(9));

            // Moving the start past the 09:00 end is invalid, so the old 08:00 start comes back.
            stop.IntervalStart = Day.AddHours(10);
            Model.Save((IRSProxyItem)stop);
            Assert.True(SpinWait.SpinUntil(() => stop.IntervalStart == Day.AddHours(8), 5000));

            // An end before the start is likewise reverted to 09:00, and the restored value must
            // also reach the hub's stored record.
            stop.IntervalEnd = Day.AddHours(7);
            Model.Save((IRSProxyItem)stop);
            Assert.True(SpinWait.SpinUntil(() => stop.IntervalEnd == Day.AddHours(9), 5000));
            Guid id = ((IRSProxyItem)stop).ID;
            Assert.True(SpinWait.SpinUntil(() => (DateTime?)_program.Stubs.Hub.Record(id)["FieldData"][RSEntityTypes.RSCategorizedStop_IntervalEnd.ToString()]["DataValue"] == Day.AddHours(9), 5000));

            // A change from another client that sets the start to 11:00 is not reverted. Instead
            // the stop is disabled and its record disappears from the hub.
            _program.OtherClient().AddNewChangeDataItem(new ChangeBase
            {
                Id = Guid.NewGuid(), ChangeDate = DateTime.Now, EntityInstanceID = id, EntityTypeID = ((IRSProxyItem)stop).EntityTypeID,
                FieldID = RSEntityTypes.RSCategorizedStop_IntervalStart, NewValue = Day.AddHours(11).ToString("o")
            });
            Assert.True(SpinWait.SpinUntil(() => (bool)stop.Disabled, 5000));
            Assert.True(SpinWait.SpinUntil(() => _program.Stubs.Hub.Record(id) == null, 5000));
        }
    }
}
