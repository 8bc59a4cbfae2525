namespace ALNEVIO.RSProduction.Framework.UI.HelperClasses
{
    /// <summary>
    /// Dispatches the messages of a page configuration.
    /// </summary>
    public class RSMessageDispatcher
    {
    }
}
