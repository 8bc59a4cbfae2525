/*
 * Resolves two production events that share a start time by choosing one outcome in order: exact
 * same-type duplicates go to duplicate handling, a categorized next event or ongoing work time
 * deletes the current stop, and otherwise the current stop is trimmed to end where the next stop
 * begins. The three direct edits save the stop and decrement changesRemaining.
 */
using ALNEVIO.RSProduction.Framework.Data.Model;

namespace Library.DataProxy.Model
{
    public partial class StopVerificationService
    {
        void HandleSameStart(dynamic unit, ProductionEvent currentEvent, ProductionEvent nextEvent)
        {
            // Equal start alone is not enough to count as a duplicate; type and end time must
            // match too.
            if (IsSameType(currentEvent, nextEvent) && currentEvent.StartTime == nextEvent.StartTime && currentEvent.EndTime == nextEvent.EndTime)
            {
                HandleDuplicatedStops(currentEvent, nextEvent);
            }
            else if (IsCategorizedStop(nextEvent))
            {
                Log(string.Format("Found overlapping categorized stops at {0}, removing the longest of the two", currentEvent.StartTime));

                dynamic stop = currentEvent.Item;
                DeleteStop(stop);
                dataModel.Save(stop);

                changesRemaining -= 1;
            }
            else if (WorkTimeIsOngoing(currentEvent, unit))
            {
                Log(string.Format("Found stop overlapping cycle at {0}", currentEvent.StartTime));

                dynamic stop = currentEvent.Item;
                DeleteStop(stop);
                dataModel.Save(stop);

                changesRemaining -= 1;
            }
            else
            {
                dynamic nextStop = GetNextStop(currentEvent, unit);
                // Example: current ends at minute 30 and the next stop starts at minute 20, so the
                // end becomes 20; a start at 30 or later changes nothing.
                if (nextStop != null && nextStop.IntervalStart < currentEvent.EndTime)
                {
                    Log("Adjusting end time due to next stop overlap");

                    dynamic stop = currentEvent.Item;
                    ChangeEndTime(stop, nextStop.IntervalStart);
                    dataModel.Save(stop);

                    changesRemaining -= 1;
                }
            }
        }
    }
}
