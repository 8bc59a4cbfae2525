using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DataRepositoryShared;
using Unity;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.Event;
using Xunit;

namespace ALNEVIO.RSProduction.Tests
{
    [Collection("Program")]
    public class EventTests
    {
        private readonly ProgramFixture _program;

        public EventTests(ProgramFixture program)
        {
            _program = program;
        }

        private IDataModel Model => _program.Model;
        private IEventDispatcher Dispatcher => _program.Container.Resolve<IEventDispatcher>();

        private dynamic New(string typeCaption)
        {
            return Model.CreateNew(Model.EmptyTypes.Values.First(t => t.Caption == typeCaption).ID);
        }

        private dynamic NewWorkflow(int priority)
        {
            dynamic workflow = New("Workflow");
            workflow.Name = "Workflow " + Guid.NewGuid();
            workflow.ExecutionPriority = priority;
            workflow.Activity = new RSXAMLString { Value = "<Activity><Property Name=\"event\" Type=\"" + typeof(KeyboardSequenceEvent).FullName + "\"/></Activity>" };
            Model.Save((IRSProxyItem)workflow);
            return workflow;
        }

        [Fact]
        public void RaisingAnEventRunsItsCodeBindingsAndItsWorkflows()
        {
            dynamic direct = NewWorkflow(0), pooled = NewWorkflow(2);
            dynamic systemEvent = New("RSSystemEvent");
            systemEvent.TypeName = typeof(KeyboardSequenceEvent).FullName;
            systemEvent.WorkflowBindings.Add((IRSProxyItem)direct);
            systemEvent.WorkflowBindings.Add((IRSProxyItem)pooled);
            Model.Save((IRSProxyItem)systemEvent);
            var seen = new List<object>();
            Action<object> binding = e => seen.Add(e);
            Dispatcher.RegisterBinding(typeof(KeyboardSequenceEvent), binding);

            var raised = new KeyboardSequenceEvent { Text = "abc" };
            Dispatcher.RaiseEvent(raised);
            Dispatcher.UnRegisterBinding(typeof(KeyboardSequenceEvent), binding);
            Dispatcher.RaiseEvent(new KeyboardSequenceEvent());

            Assert.Equal(new object[] { raised }, seen);
            Assert.False(string.IsNullOrEmpty((string)direct.Hash));
            Assert.True(SpinWait.SpinUntil(() => !string.IsNullOrEmpty((string)pooled.Hash), 5000));
        }

        [Fact]
        public void WorkflowBindingsAreFilteredByUserAndDisabledUsers()
        {
            dynamic systemEvent = New("RSSystemEvent");
            systemEvent.TypeName = typeof(SwitchViewEvent).FullName;
            Model.Save((IRSProxyItem)systemEvent);
            dynamic other = New("RSUser");
            other.UserName = "Someone else";
            Model.Save((IRSProxyItem)other);
            var workflows = new List<dynamic>();
            foreach (var (user, disabled) in new[] { (_program.Environment.CurrentUser, false), ((IRSProxyItem)other, false), (null, true), (null, false) })
            {
                dynamic binding = New("RSSystemEventWorkflowBinding");
                binding.Name = "Binding";
                binding.SystemEvent = systemEvent;
                binding.Workflow = NewWorkflow(0);
                binding.User = user;
                if (disabled)
                    binding.DisabledUsers.Add(_program.Environment.CurrentUser);
                Model.Save((IRSProxyItem)binding);
                workflows.Add(binding.Workflow);
            }

            Dispatcher.RaiseEvent(new SwitchViewEvent());

            Assert.Equal(new[] { true, false, false, true }, workflows.Select(w => !string.IsNullOrEmpty((string)w.Hash)));
        }

        [Fact]
        public void ClockTicksArriveWhileTheEventThreadsRunAndStopWithThem()
        {
            using (var program = new ProgramFixture())
            {
                var dispatcher = program.Container.Resolve<IEventDispatcher>();
                int ticks = 0;
                dispatcher.RegisterBinding(typeof(SecondEvent), e => Interlocked.Increment(ref ticks));
                Assert.True(SpinWait.SpinUntil(() => ticks > 0, 5000));

                dispatcher.StopEventThreads();
                Thread.Sleep(200);
                int stopped = ticks;
                Thread.Sleep(2000);
                Assert.Equal(stopped, ticks);
            }
        }

        [Fact]
        public void TheWorkerPoolQueuesPurgesMergesAndTimesOutActions()
        {
            var dispatcher = Dispatcher;
            var release = new ManualResetEvent(false);
            var never = new ManualResetEvent(false);
            var ran = new List<string>();
            Action run(string name) => () => { lock (ran) ran.Add(name); };
            dispatcher.SetMaxWorkerThreads(1);
            try
            {
                dispatcher.ExecuteAction(() => release.WaitOne(), 1, Guid.NewGuid(), -1);
                Guid merged = Guid.NewGuid(), purged = Guid.NewGuid();
                dispatcher.ExecuteAction(() => never.WaitOne(10000), 1, Guid.NewGuid(), 200);
                dispatcher.ExecuteAction(run("first of merged"), 3, merged, -1);
                dispatcher.ExecuteAction(run("merged"), 3, merged, -1);
                dispatcher.ExecuteAction(run("purged by id"), 1, purged, -1);
                dispatcher.ExecuteAction(run("kept"), 1, Guid.NewGuid(), -1);
                Assert.Equal(4, dispatcher.ActionQueueLength);
                dispatcher.PurgeActionQueue(purged);
                Assert.Equal(3, dispatcher.ActionQueueLength);

                dispatcher.SetActionQueueLimits(3, 5, 6);
                dispatcher.ExecuteAction(run("evicts priority 3"), 2, Guid.NewGuid(), -1);
                Assert.Equal(3, dispatcher.ActionQueueLength);
                dispatcher.PurgeActionQueue(2);
                Assert.Equal(2, dispatcher.ActionQueueLength);
                dispatcher.ExecuteAction(run("queued again"), 4, Guid.NewGuid(), -1);

                release.Set();
                Assert.True(SpinWait.SpinUntil(() => { lock (ran) return ran.Count == 2; }, 5000));
                Assert.Equal(new[] { "kept", "queued again" }, ran);
            }
            finally
            {
                release.Set();
                never.Set();
                dispatcher.SetMaxWorkerThreads(6);
                dispatcher.SetActionQueueLimits();
            }
        }

        [Fact]
        public void AContinuousGuiTaskCalculatesThenUpdatesUntilDisabled()
        {
            var dispatcher = Dispatcher;
            var updates = new List<object>();
            Guid id = dispatcher.RegisterContinuousGuiTask("Counter", p => new ContinuousTaskResult { Result = p }, r => { lock (updates) updates.Add(r.Result); }, "value", 50);
            Assert.True(SpinWait.SpinUntil(() => { lock (updates) return updates.Count >= 2; }, 5000));
            Assert.All(updates.ToList(), u => Assert.Equal("value", u));

            dispatcher.DisableContinuousGuiTask(id);
            Thread.Sleep(300);
            int disabled = updates.Count;
            Thread.Sleep(300);
            Assert.Equal(disabled, updates.Count);

            dispatcher.EnableContinuousGuiTask(id);
            Assert.True(SpinWait.SpinUntil(() => { lock (updates) return updates.Count > disabled; }, 5000));
            dispatcher.UnregisterContinuousGuiTask(id);
            Thread.Sleep(300);
            int unregistered = updates.Count;
            Thread.Sleep(300);
            Assert.Equal(unregistered, updates.Count);
        }

        [Fact]
        public void ClientStatisticsCountTheModelDispatcherAndExceptions()
        {
            var statistics = _program.Container.Resolve<IClientStatisticService>();
            long created = statistics.CurrentItem.CreatedItems, thrown = statistics.CurrentItem.EventsThrown;
            long exceptions = statistics.CurrentItem.FirstChanceExceptions;

            New("RSUser");
            Dispatcher.RaiseEvent(new HourEvent());
            try { throw new InvalidOperationException(); } catch (InvalidOperationException) { }

            Assert.Equal(created + 1, (long)statistics.CurrentItem.CreatedItems);
            Assert.Equal(thrown + 1, (long)statistics.CurrentItem.EventsThrown);
            Assert.True(statistics.CurrentItem.FirstChanceExceptions > exceptions);
            statistics.Disable();
            Assert.False(statistics.Enabled);
            statistics.Enable();
            Assert.True(statistics.Enabled);
        }
    }
}
