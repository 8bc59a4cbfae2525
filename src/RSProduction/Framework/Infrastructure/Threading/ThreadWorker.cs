namespace ALNEVIO.RSProduction.Framework.Infrastructure.Threading
{
    /// <summary>
    /// A background worker of the data manager with its queue limit and its pause between
    /// passes in milliseconds.
    /// </summary>
    public class ThreadWorker
    {
        private readonly IDispatcherHelper _dispatcherHelper;
        private readonly ILog _log;
        private readonly int _maxQueueLength;
        private readonly int _sleepMs;

        public ThreadWorker(IDispatcherHelper dispatcherHelper, ILog log, int maxQueueLength, int sleepMs)
        {
            _dispatcherHelper = dispatcherHelper;
            _log = log;
            _maxQueueLength = maxQueueLength;
            _sleepMs = sleepMs;
        }
    }
}
