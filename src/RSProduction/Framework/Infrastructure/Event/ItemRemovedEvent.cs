/*
 * A ModelEvent subtype that adds nothing; it carries only the inherited Item and Change.
 */
namespace ALNEVIO.RSProduction.Framework.Infrastructure.Event
{
    public class ItemRemovedEvent : ModelEvent
    {
    }
}
