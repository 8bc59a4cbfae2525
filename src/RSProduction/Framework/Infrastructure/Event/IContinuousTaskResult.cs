namespace ALNEVIO.RSProduction.Framework.Infrastructure.Event
{
    /// <summary>
    /// The result a continuous task's calculation hands to its GUI update.
    /// </summary>
    public interface IContinuousTaskResult
    {
        object Result { get; set; }
    }
}
