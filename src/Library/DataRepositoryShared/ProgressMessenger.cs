using ALNEVIO.RSProduction.Framework.Infrastructure;

namespace Library.DataRepositoryShared
{
    /// <summary>
    /// Reports the progress of a long step as progress messages: SetProgress sets the amount done,
    /// IncreaseProgress adds one; each change sends the share done of the total.
    /// </summary>
    public class ProgressMessenger
    {
        private readonly double _total;
        private readonly string _text;
        private readonly IMessenger _messenger;
        private double _done;

        public ProgressMessenger(double total, string text, IMessenger messenger)
        {
            _total = total;
            _text = text;
            _messenger = messenger;
        }

        public void SetProgress(double done)
        {
            _done = done;
            _messenger?.Send<IProgressMessage>(new ProgressMessage { Text = _text, Progress = _total > 0 ? _done / _total : 1 });
        }

        public void IncreaseProgress()
        {
            SetProgress(_done + 1);
        }
    }
}
