using System;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.Threading
{
    /// <summary>
    /// Runs actions on the one dispatcher thread of the program: Invoke queues the action and
    /// returns, InvokeSynchronized waits until it has run or the timeout has passed.
    /// </summary>
    public interface IDispatcherHelper
    {
        void Invoke(Action action);
        void InvokeSynchronized(Action action, int timeoutMs = -1);
    }
}
