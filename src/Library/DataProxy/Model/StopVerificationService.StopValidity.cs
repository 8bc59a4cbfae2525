namespace Library.DataProxy.Model
{
    public partial class StopVerificationService
    {
        /// <summary>
        /// Dynamic dispatch: members are resolved at run time, so a stop lacking IntervalStart or
        /// IntervalEnd throws instead of failing to compile.
        /// </summary>
        private static bool ShouldDisableStop(dynamic stop)
        {
            return
                stop.IntervalStart == null // stops without a start are not valid
                || IsTimestampUnreasonablyInFuture(stop.IntervalStart)
                || (stop.IntervalEnd != null
                    && stop.IntervalStart >= stop.IntervalEnd); // stops with an end must start before it
        }

        /// <summary>
        /// True only for a stop that has an end lying unreasonably far ahead; a missing end never
        /// qualifies.
        /// </summary>
        private static bool ShouldCorrectIntervalEndToNow(dynamic stop)
        {
            return
                stop.IntervalEnd != null // a real end
                && IsTimestampUnreasonablyInFuture(stop.IntervalEnd); // in an unreasonable future
        }
    }
}
