namespace ALNEVIO.RSProduction.Framework.UI.HelperClasses
{
    /// <summary>
    /// Binds a page configuration to the model.
    /// </summary>
    public class RSModelBinder
    {
    }
}
