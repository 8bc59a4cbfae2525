/*
 * Reconciles categorized stops with a production cycle: it scans every event after the cycle's
 * index, deletes stops that end by the cycle's end, and moves the start of stops that overlap that
 * end. Each change is saved at once and decrements the shared changesRemaining counter.
 */
using System.Collections.Generic;
using ALNEVIO.RSProduction.Framework.Data.Model;
using Library.DataProxy.Model;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Linq;

namespace Library.DataProxy.Model
{
    public partial class StopVerificationService
    {
        private void HandleStopsWithinCycle(List<ProductionEvent> combinedEvents, int index, ProductionEvent currentCycleEvent)
        {
            Log($"Processing cycle at {currentCycleEvent.StartTime}");

            // Now look for stops
            int lookAheadIndex = index + 1;
            // The scan has no early exit, so every later event is checked, not only adjacent ones.
            while (lookAheadIndex < combinedEvents.Count)
            {
                ProductionEvent nextEvent = combinedEvents[lookAheadIndex];
                if (IsCategorizedStop(nextEvent))
                {
                    // With the cycle ending 10:00, a stop from 9:50 to 9:55 is deleted, while one
                    // from 9:55 to 10:05 starts at 10:00 instead.
                    if (nextEvent.StartTime < currentCycleEvent.EndTime && nextEvent.EndTime <= currentCycleEvent.EndTime)
                    {
                        Log("Found stop completely within cycle - removing");
                        dynamic stop = nextEvent.Item;
                        DeleteStop(stop);
                        // Each stop is saved straight after its change.
                        dataModel.Save(stop);
                        changesRemaining--;
                    }
                    else if (nextEvent.StartTime < currentCycleEvent.EndTime)
                    {
                        Log("Found stop partially within cycle - adjusting start time");
                        dynamic stop = nextEvent.Item;
                        ChangeStartTime(stop, currentCycleEvent.EndTime);
                        dataModel.Save(stop);
                        changesRemaining--;
                    }
                }
                lookAheadIndex++;
            }
        }
    }
}
