/*
 * Tests of the event dispatcher, sharing the ProgramFixture. Some build a fresh EventDispatcher
 * around a RecordingExecutor, which notes which workflows would run, with which event and on which
 * thread, without running them. The rest use the container's own dispatcher, for clock events, the
 * worker pool, continuous GUI tasks and client statistics. Workflows are saved records whose
 * Activity XAML declares an event property of the event's type. Tests that change the shared
 * dispatcher's worker or queue limits set them back in a finally block. The clock test uses its
 * own fixture because it stops the event threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DataRepositoryShared;
using DataRepositoryShared.Syncronization;
using Unity;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.Event;
using ALNEVIO.RSProduction.Framework.Infrastructure.Threading;
using ALNEVIO.RSProduction.Framework.Workflow;
using ALNEVIO.RSProduction.Framework.Workflow.ComponentModel;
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

        /// <summary>
        /// The container's dispatcher is shared with the running program and with every test.
        /// </summary>
        private IEventDispatcher Dispatcher => _program.Container.Resolve<IEventDispatcher>();

        /// <summary>
        /// Records the workflows run: their name, the event handed to them and the thread.
        /// </summary>
        private class RecordingExecutor : IExecutor
        {
            private readonly IComponentFactory _factory;
            /// <summary>
            /// Guarded by a lock on the list itself, because pooled workflows call Execute from
            /// other threads.
            /// </summary>
            public readonly List<(string Hash, object Event, int Thread)> Runs = new List<(string, object, int)>();

            public RecordingExecutor(IComponentFactory factory)
            {
                _factory = factory;
            }

            public void Execute(IComponent component, ISystemEvent systemEvent, IProperty[] parameters)
            {
                // Event is the value of the single parameter, or null when there is none;
                // SingleOrDefault throws if there are several.
                lock (Runs)
                    Runs.Add((component.Hash, parameters.SingleOrDefault()?.Value, Thread.CurrentThread.ManagedThreadId));
            }

            /// <summary>
            /// Compares by the Hash of a component created from the workflow's activity text, not
            /// by the workflow record.
            /// </summary>
            public bool Ran(dynamic workflow) => Runs.Any(r => r.Hash == _factory.CreateComponent("", (string)workflow.Activity.Value).Hash);
        }

        private (EventDispatcher, RecordingExecutor) RecordingDispatcher()
        {
            // Every service except the executor comes from the container, so workflows are
            // recorded rather than run, and the container's own dispatcher is left alone.
            var executor = new RecordingExecutor(_program.Container.Resolve<IComponentFactory>());
            return (new EventDispatcher(executor, _program.Container, _program.Container.Resolve<ILog>(), _program.Container.Resolve<IMessenger>(),
                _program.Container.Resolve<IDispatcherHelper>()), executor);
        }

        private dynamic Workflow(int priority, Type eventType)
        {
            // Each activity gets a new Id attribute; its event property is typed with the event's
            // full type name.
            return _program.Save("Workflow", ("Name", "Workflow"), ("ExecutionPriority", priority),
                ("Activity", new RSXAMLString { Value = "<Activity Id=\"" + Guid.NewGuid() + "\"><Property Name=\"event\" Type=\"" + eventType.FullName + "\"/></Activity>" }));
        }

        [Fact]
        public void RaisingAnEventRunsItsCodeBindingsAndItsWorkflows()
        {
            var (dispatcher, executor) = RecordingDispatcher();
            // The test expects the priority-0 workflow to run on the raising thread and the
            // priority-2 one on another thread.
            dynamic direct = Workflow(0, typeof(KeyboardSequenceEvent)), pooled = Workflow(2, typeof(KeyboardSequenceEvent));
            dynamic systemEvent = _program.New("RSSystemEvent");
            systemEvent.TypeName = typeof(KeyboardSequenceEvent).FullName;
            systemEvent.WorkflowBindings.Add((IRSProxyItem)direct);
            systemEvent.WorkflowBindings.Add((IRSProxyItem)pooled);
            _program.Model.Save((IRSProxyItem)systemEvent);
            var seen = new List<object>();
            Action<object> binding = e => seen.Add(e);
            dispatcher.RegisterBinding(typeof(KeyboardSequenceEvent), binding);

            var raised = new KeyboardSequenceEvent { Text = "abc" };
            dispatcher.RaiseEvent(raised);
            dispatcher.UnRegisterBinding(typeof(KeyboardSequenceEvent), binding);
            // The second raise comes after the code binding is removed. It should reach the
            // workflows but not the binding.
            dispatcher.RaiseEvent(new KeyboardSequenceEvent());

            Assert.Equal(new object[] { raised }, seen);
            Assert.True(executor.Ran(direct));
            Assert.Contains(executor.Runs, r => r.Event == raised && r.Thread == Thread.CurrentThread.ManagedThreadId);
            // Two raises times two workflows gives four runs; the pooled ones may finish after
            // RaiseEvent returns, hence the polling.
            Assert.True(SpinWait.SpinUntil(() => { lock (executor.Runs) return executor.Runs.Count == 4; }, 5000));
            Assert.True(executor.Ran(pooled));
            Assert.Contains(executor.Runs, r => r.Event == raised && r.Thread != Thread.CurrentThread.ManagedThreadId);
        }

        [Fact]
        public void WorkflowBindingsAreFilteredByUserModuleTerminalAndDisabledUsers()
        {
            var (dispatcher, executor) = RecordingDispatcher();
            dynamic systemEvent = _program.Save("RSSystemEvent", ("TypeName", typeof(SwitchViewEvent).FullName));
            IRSProxyItem other = _program.Save("RSUser", ("UserName", "Someone else"));
            IRSProxyItem module = _program.Save("Module", ("Name", "Other module")), terminal = _program.Save("Terminal", ("Name", "Terminal"));
            // Expected per case: a binding for the current user runs; one for another user does
            // not; one listing the current user as disabled does not; an unrestricted one runs;
            // one limited to another module or to a saved terminal does not.
            var cases = new (IRSProxyItem User, string Restriction)[] { (_program.Environment.CurrentUser, null), (other, null), (null, "DisabledUsers"), (null, null), (null, "Modules"), (null, "Clients") };
            var workflows = new List<dynamic>();
            foreach (var (user, restriction) in cases)
            {
                dynamic binding = _program.New("RSSystemEventWorkflowBinding");
                binding.Name = "Binding";
                binding.SystemEvent = systemEvent;
                binding.Workflow = Workflow(0, typeof(SwitchViewEvent));
                binding.User = user;
                if (restriction != null)
                    ALNEVIO.RSProduction.Utils.TypeHelper.GetProperty<RSReferenceCollectionBase>((object)binding, restriction)
                        .Add(restriction == "Modules" ? module : restriction == "Clients" ? terminal : _program.Environment.CurrentUser);
                _program.Model.Save((IRSProxyItem)binding);
                workflows.Add(binding.Workflow);
            }

            dispatcher.RaiseEvent(new SwitchViewEvent());

            Assert.Equal(new[] { true, false, false, true, false, false }, workflows.Select(w => (bool)executor.Ran(w)));
        }

        [Fact]
        public void ClockTicksArriveWhileTheEventThreadsRunAndStopWithThem()
        {
            using (var program = new ProgramFixture())
            {
                var dispatcher = program.Container.Resolve<IEventDispatcher>();
                int ticks = 0;
                dispatcher.RegisterBinding(typeof(SecondEvent), e => Interlocked.Increment(ref ticks));
                // Ticks must arrive on their own, with no event raised by the test.
                Assert.True(SpinWait.SpinUntil(() => ticks > 0, 5000));

                dispatcher.StopEventThreads();
                // The short wait lets a tick in progress finish before the count is frozen.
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
            // With a single worker, the first action holds it, so the later ones stay queued and
            // can be counted and purged.
            dispatcher.SetMaxWorkerThreads(1);
            try
            {
                dispatcher.ExecuteAction(() => release.WaitOne(), 1, Guid.NewGuid(), -1);
                Guid merged = Guid.NewGuid(), purged = Guid.NewGuid();
                // This action would wait ten seconds but has a 200 ms timeout. Without the
                // timeout, it would hold the only worker longer than the five-second poll below.
                dispatcher.ExecuteAction(() => never.WaitOne(10000), 1, Guid.NewGuid(), 200);
                dispatcher.ExecuteAction(run("first of merged"), 3, merged, -1);
                // Same id as the previous action: the test expects this one to replace it, so the
                // queue holds four actions, not five.
                dispatcher.ExecuteAction(run("merged"), 3, merged, -1);
                dispatcher.ExecuteAction(run("purged by id"), 1, purged, -1);
                dispatcher.ExecuteAction(run("kept"), 1, Guid.NewGuid(), -1);
                Assert.Equal(4, dispatcher.ActionQueueLength);
                dispatcher.PurgeActionQueue(purged);
                release.Set();
                Assert.True(SpinWait.SpinUntil(() => { lock (ran) return ran.Count == 2; }, 5000));
                // Only the replacing action and the kept one run, in that order; the purged one
                // never runs.
                Assert.Equal(new[] { "merged", "kept" }, ran);

                release.Reset();
                ran.Clear();
                dispatcher.ExecuteAction(() => release.WaitOne(), 1, Guid.NewGuid(), -1);
                dispatcher.SetActionQueueLimits(2, 3, 4);
                dispatcher.ExecuteAction(run("evicted"), 3, Guid.NewGuid(), -1);
                dispatcher.ExecuteAction(run("evicted too"), 4, Guid.NewGuid(), -1);
                dispatcher.ExecuteAction(run("evicts priority 3 and over"), 2, Guid.NewGuid(), -1);
                dispatcher.ExecuteAction(run("purged by priority"), 4, Guid.NewGuid(), -1);
                // The two queued here are the priority-2 action and the priority-4 one added after
                // it.
                Assert.Equal(2, dispatcher.ActionQueueLength);
                // Purging priority 3 removes the priority-4 action too, so exactly one action
                // runs. The extra 200 ms makes sure nothing else runs later.
                dispatcher.PurgeActionQueue(3);
                release.Set();
                Assert.True(SpinWait.SpinUntil(() => { lock (ran) return ran.Count == 1; }, 5000));
                Thread.Sleep(200);
                Assert.Equal(new[] { "evicts priority 3 and over" }, ran);
            }
            finally
            {
                release.Set();
                never.Set();
                // Restores the shared dispatcher, and the Set calls above free any worker still
                // blocked.
                dispatcher.SetMaxWorkerThreads(6);
                dispatcher.SetActionQueueLimits();
            }
        }

        [Fact]
        public void AContinuousGuiTaskCalculatesThenUpdatesUntilDisabled()
        {
            var dispatcher = Dispatcher;
            var updates = new List<object>();
            // The calculation returns its parameter as the result, so every update should carry
            // "value"; 50 is passed as the interval.
            Guid id = dispatcher.RegisterContinuousGuiTask("Counter", p => new ContinuousTaskResult { Result = p }, r => { lock (updates) updates.Add(r.Result); }, "value", 50);
            Assert.True(SpinWait.SpinUntil(() => { lock (updates) return updates.Count >= 2; }, 5000));
            Assert.All(updates.ToList(), u => Assert.Equal("value", u));

            dispatcher.DisableContinuousGuiTask(id);
            // The first wait lets an update in progress finish; the second shows that no further
            // updates come while the task is disabled.
            Thread.Sleep(300);
            int disabled = updates.Count;
            Thread.Sleep(300);
            Assert.Equal(disabled, updates.Count);

            dispatcher.EnableContinuousGuiTask(id);
            Assert.True(SpinWait.SpinUntil(() => { lock (updates) return updates.Count > disabled; }, 5000));
            // Unregistering should stop updates the same way, checked with the same two waits.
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

            // Creating one item should add exactly one to CreatedItems; HourEvent likewise adds
            // one to EventsThrown.
            _program.New("RSUser");
            Dispatcher.RaiseEvent(new HourEvent());
            // .NET reports a first-chance exception even when the exception is caught at once. The
            // check is only "greater" because other threads may throw too.
            try { throw new InvalidOperationException(); } catch (InvalidOperationException) { }

            Assert.Equal(created + 1, (long)statistics.CurrentItem.CreatedItems);
            Assert.Equal(thrown + 1, (long)statistics.CurrentItem.EventsThrown);
            Assert.True(statistics.CurrentItem.FirstChanceExceptions > exceptions);

            statistics.UpdateEnvironmentVariables();
            Assert.Same(_program.Model.GetItem(_program.Environment.CurrentUserID), statistics.CurrentItem.CurrentUser);
            // After UpdateEnvironmentVariables, SessionID is expected to hold the data store id as
            // a string.
            Assert.Equal(_program.Container.Resolve<IDataStore>().ID.ToString(), (string)statistics.CurrentItem.SessionID);
        }
    }
}
