namespace ALNEVIO.RSProduction.Framework.Infrastructure.Event
{
    /// <summary>
    /// An event raised through the event dispatcher.
    /// </summary>
    public interface ISystemEvent
    {
        bool Handled { get; set; }
    }
}
