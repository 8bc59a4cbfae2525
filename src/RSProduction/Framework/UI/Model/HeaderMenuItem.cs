/*
 * A concrete MenuItem that adds nothing, keeping only a title and its children.
 */
namespace ALNEVIO.RSProduction.Framework.UI.Model
{
    public class HeaderMenuItem : MenuItem
    {
    }
}
