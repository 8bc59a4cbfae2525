namespace Library.DataRepositoryShared
{
    /// <summary>
    /// The progress of a long step: its text and the share done, from 0 to 1.
    /// </summary>
    public interface IProgressMessage
    {
        string Text { get; }
        double Progress { get; }
    }

    public class ProgressMessage : IProgressMessage
    {
        public string Text { get; set; }
        public double Progress { get; set; }
    }
}
