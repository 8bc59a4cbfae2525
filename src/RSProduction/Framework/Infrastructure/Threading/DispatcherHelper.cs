/*
 * Queues actions for a single background thread: Invoke enqueues and returns at once, while
 * InvokeSynchronized enqueues a wrapper and blocks until that wrapper signals completion or the
 * timeout passes.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.Threading
{
    /// <summary>
    /// The dispatcher of the console program: one thread runs the actions in the order they
    /// were given. An exception inside an action is logged and never reaches the caller.
    /// </summary>
    public class DispatcherHelper : IDispatcherHelper
    {
        private readonly BlockingCollection<Action> _actions = new BlockingCollection<Action>();
        private readonly ILog _log;
        private readonly Thread _thread;

        public DispatcherHelper(ILog log)
        {
            _log = log;
            // Being a background thread, it does not keep the process alive at exit.
            _thread = new Thread(Run) { IsBackground = true, Name = "Dispatcher" };
            _thread.Start();
        }

        public void Invoke(Action action)
        {
            _actions.Add(action);
        }

        public void InvokeSynchronized(Action action, int timeoutMs = -1)
        {
            // Runs inline because queuing from the dispatcher thread and then waiting would block
            // the only thread able to run the action.
            if (Thread.CurrentThread == _thread)
            {
                Execute(action);
                return;
            }

            var done = new ManualResetEventSlim(false);
            _actions.Add(() =>
            {
                Execute(action);
                done.Set();
            });
            // The default -1 waits without limit; after a timeout the action stays queued and
            // still runs later.
            done.Wait(timeoutMs);
        }

        private void Run()
        {
            foreach (var action in _actions.GetConsumingEnumerable())
                Execute(action);
        }

        private void Execute(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                _log.UnhandledException(e, "Dispatcher");
            }
        }
    }
}
