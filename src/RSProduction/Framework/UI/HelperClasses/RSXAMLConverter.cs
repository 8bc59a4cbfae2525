namespace ALNEVIO.RSProduction.Framework.UI.HelperClasses
{
    /// <summary>
    /// Converts the XAML of a page configuration.
    /// </summary>
    public class RSXAMLConverter
    {
    }
}
