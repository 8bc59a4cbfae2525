/*
 * A system event whose only data is a keyboard sequence held as a string in Text.
 */
namespace ALNEVIO.RSProduction.Framework.Infrastructure.Event
{
    public class KeyboardSequenceEvent : SystemEventBase
    {
        public string Text
        {
            get;
            set;
        }
    }
}
