using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ALNEVIO.RSProduction.Framework.Data.Model;
using Library.DataProxy.Model;

namespace Library.DataProxy.Model
{
    public partial class StopVerificationService
    {
        void StopMaintenanceOnProducingUnit(dynamic unit)
        {
            CorrectInvalidStopsOnProducingUnit(unit);

            // A zero budget right after correcting invalid stops means the unit needs no sorting
            // or pairwise checks.
            if (changesRemaining <= 0) return;  //make sure we don't have to do too much checking for correcting - if 0 changes are remaining, then this unit is totally "dormant"

            List<ProductionEvent> events = GetStopProductionEvents(unit);
            if (!unit.DisableCycleSignalStopHandling)
            {
                GetCycleProductionEvents(unit, events);     //appends cycle events to existing event list
            }

            // Same-start events keep a fixed order, by Type and then longest first, so each
            // adjacent pair is compared in a repeatable order.
            events = events.OrderBy(e => e.StartTime)
                .ThenBy(e => e.Type)
                .ThenByDescending(e => e.EndTime - e.StartTime)
                .ToList();

            Log($"Processing {events.Count} events for unit {unit.Name}");

            int i = 0;
            // Only adjacent pairs are compared, so one stop is checked against the event right
            // after it and not against every later event.
            while (i + 1 < events.Count)
            {
                ProductionEvent prev = events[i];
                ProductionEvent next = events[i + 1];
                DateTime nextStart = next.StartTime;

                if (IsCategorizedStop(prev))     //categorized "bad" stoptimes        
                {
                    if (nextStart == prev.StartTime)
                    {
                        HandleSameStart(unit, prev, next);
                    }
                    else if (nextStart < prev.EndTime)
                    {
                        HandleOverlapping(unit, prev, next, nextStart);
                    }
                }
                else   //non-categorized stoptimes
                    if (nextStart < prev.EndTime && WorkTimeIsOngoingAndNoSetupCycles(prev, unit))
                {
                    // This call gets the list and the index, so it may change the list while the
                    // loop runs; Count is read again on every pass.
                    HandleStopsWithinCycle(events, i, prev); 
                }

                if (changesRemaining <= 0)  //don't have to check any more stops on this unit
                {
                    return;
                }
                i += 1;
            }//endwhile
        }

        private void CorrectInvalidStopsOnProducingUnit(dynamic unit)
        {
            // ToList takes a snapshot first, so stops that get disabled during correction do not
            // change the loop.
            foreach (dynamic stop in ((RSReferenceCollectionBase)unit.CategorizedStops).Where<dynamic>(
                x => !x.Disabled).ToList())     //only test those which are not disabled already
            {
                if (changesRemaining <= 0)
                    break;  //don't have to do too much work

                TryCorrectInvalidStopDuringMaintenance(unit, stop);
            }
        }
    }
}
