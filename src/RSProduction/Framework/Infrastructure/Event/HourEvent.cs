/*
 * A TimeEvent subtype with no members of its own beyond the inherited DateAndTime.
 */
namespace ALNEVIO.RSProduction.Framework.Infrastructure.Event
{
    public class HourEvent : TimeEvent
    {
        public HourEvent()
            : base()
        { }
    }
}
