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

            List<ProductionEvent> defTimes = GetStopProductionEvents(unit);
            if (!unit.DisableCycleSignalStopHandling)
            {
                GetCycleProductionEvents(unit, defTimes);     //appends cycle events to existing defTime list
            }

            // Same-start events keep a fixed order, by Type and then longest first, so each
            // adjacent pair is compared in a repeatable order.
            defTimes = defTimes.OrderBy(e => e.StartTime)
                .ThenBy(e => e.Type)
                .ThenByDescending(e => e.EndTime - e.StartTime)
                .ToList();

            Log($"Processing {defTimes.Count} events for unit {unit.Name}");

            int i = 0;
            // Only adjacent pairs are compared, so one stop is checked against the event right
            // after it and not against every later event.
            while (i + 1 < defTimes.Count)
            {
                ProductionEvent prev = defTimes[i];
                ProductionEvent next = defTimes[i + 1];
                DateTime n = next.StartTime;

                if (IsCategorizedStop(prev))     //categorized "bad" stoptimes        
                {
                    if (n == prev.StartTime)
                    {
                        HandleSameStart(unit, prev, next);
                    }
                    else if (n < prev.EndTime)
                    {
                        HandleOverlapping(unit, prev, next, n);
                    }
                }
                else   //non-categorized stoptimes
                    if (n < prev.EndTime && WorkTimeIsOngoingAndNoSetupCycles(prev, unit))
                {
                    // This call gets the list and the index, so it may change the list while the
                    // loop runs; Count is read again on every pass.
                    HandleStopsWithinCycle(defTimes, i, prev); 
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
            foreach (dynamic x in ((RSReferenceCollectionBase)unit.CategorizedStops).Where<dynamic>(
                x => !x.Disabled).ToList())     //only test those which are not disabled already
            {
                if (changesRemaining <= 0)
                    break;  //don't have to do too much work

                TryCorrectInvalidStopDuringMaintenance(unit, x);
            }
        }
    }
}
