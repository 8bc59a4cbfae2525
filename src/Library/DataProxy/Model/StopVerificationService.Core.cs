using System;
using System.Collections.Generic;
using System.Linq;
using DataRepositoryShared;
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.Event;

namespace Library.DataProxy.Model
{
    /// <summary>
    /// Keeps the stops of the producing units valid: the stop maintenance goes over every
    /// producing unit, each with a budget of changes, and once started the service reverts saved
    /// or synced changes that leave a categorized stop invalid.
    /// </summary>
    public partial class StopVerificationService
    {
        public const int DefaultChangeBudget = 100;

        private readonly IDataModel dataModel;
        private readonly ILog log;
        private int changesRemaining;

        private StopVerificationService(IDataModel dataModel, ILog log)
        {
            this.dataModel = dataModel;
            this.log = log;
        }

        /// <summary>
        /// Creates the one instance for the model, which from then on watches the saved and synced
        /// stops; later calls for the same model return that instance.
        /// </summary>
        public static StopVerificationService Start(IDataModel dataModel, ILog log, IEventDispatcher eventDispatcher)
        {
            if (instance == null || instance.dataModel != dataModel)
            {
                instance = new StopVerificationService(dataModel, log);
                eventDispatcher.RegisterBinding(typeof(ItemSavedEvent), instance.StopChanged);
                eventDispatcher.RegisterBinding(typeof(ItemSyncedEvent), instance.StopChanged);
            }
            return instance;
        }

        /// <summary>
        /// Runs the stop maintenance on every producing unit, with at most changeBudget changes per unit.
        /// </summary>
        public void StopMaintenance(int changeBudget)
        {
            foreach (dynamic unit in dataModel.GetItems(RSEntityTypes.RSProducingUnit, true))
            {
                changesRemaining = changeBudget;
                try
                {
                    StopMaintenanceOnProducingUnit(unit);
                }
                catch (Exception e)
                {
                    log.UnhandledException(e, "StopMaintenance");
                }
            }
        }

        private void StopChanged(object systemEvent)
        {
            var modelEvent = (ModelEvent)systemEvent;
            dynamic stop = modelEvent.Item;
            if (modelEvent.Change != null && !modelEvent.Item.Disabled && IsStopRecord(modelEvent.Item) && ShouldDisableStop(stop))
                RevertInvalidStopChanges(modelEvent, stop);
        }

        private static bool IsStopRecord(IRSProxyItem item)
        {
            return item.MetaEntity != null && item.MetaEntity.Columns.ContainsKey(RSEntityTypes.RSCategorizedStop_IntervalStart);
        }

        private void Log(string message)
        {
            log.Information(message, "StopVerificationService");
        }

        private List<ProductionEvent> GetStopProductionEvents(dynamic unit)
        {
            return ((IEnumerable<IRSProxyItem>)unit.CategorizedStops).Cast<dynamic>()
                .Where(s => !s.Disabled && s.IntervalStart != null)
                .Select(s => new ProductionEvent { Type = ProductionEvent.EventType.CategorizedStop, StartTime = s.IntervalStart, EndTime = s.IntervalEnd ?? RSDateTime.Now, Item = s })
                .ToList();
        }

        /// <summary>
        /// Appends the unit's valid cycles, from TimeStamp to LastTimeStamp.
        /// </summary>
        private void GetCycleProductionEvents(dynamic unit, List<ProductionEvent> events)
        {
            events.AddRange(((IEnumerable<IRSProxyItem>)unit.Cycles).Cast<dynamic>()
                .Where(c => !c.Disabled && IsValidCycleForStopVerification(c))
                .Select(c => new ProductionEvent { Type = ProductionEvent.EventType.Cycle, StartTime = c.TimeStamp, EndTime = c.LastTimeStamp, Item = c }));
        }

        private static bool IsCategorizedStop(ProductionEvent ev)
        {
            return ev.Type == ProductionEvent.EventType.CategorizedStop;
        }

        private static bool IsSameType(ProductionEvent first, ProductionEvent second)
        {
            return first.Type == second.Type;
        }

        /// <summary>
        /// Whether a work time of the unit covers the start of the event.
        /// </summary>
        private static bool WorkTimeIsOngoing(ProductionEvent ev, dynamic unit)
        {
            return ((IEnumerable<IRSProxyItem>)unit.WorkTimes).Cast<dynamic>()
                .Any(w => !w.Disabled && w.IntervalStart != null && w.IntervalStart <= ev.StartTime && (w.IntervalEnd == null || w.IntervalEnd > ev.StartTime));
        }

        /// <summary>
        /// Whether a work time covers the start of the event and no setup cycle of the unit falls
        /// within the event.
        /// </summary>
        private static bool WorkTimeIsOngoingAndNoSetupCycles(ProductionEvent ev, dynamic unit)
        {
            return WorkTimeIsOngoing(ev, unit) && !((IEnumerable<IRSProxyItem>)unit.Cycles).Cast<dynamic>()
                .Any(c => !c.Disabled && c.IsSetup && c.TimeStamp != null && c.TimeStamp < ev.EndTime && (c.LastTimeStamp ?? c.TimeStamp) >= ev.StartTime);
        }

        /// <summary>
        /// Removes a stop that cannot be valid, or ends now a stop that ends unreasonably far ahead.
        /// </summary>
        private void TryCorrectInvalidStopDuringMaintenance(dynamic unit, dynamic stop)
        {
            if (ShouldDisableStop(stop))
            {
                Log(GetStopDisableReason(stop, stop.ID));
                DeleteStop(stop);
            }
            else if (ShouldCorrectIntervalEndToNow(stop))
            {
                Log(string.Format("Stop has IntervalEnd unreasonably in the future, ending it now {0}", stop.ID));
                ChangeEndTime(stop, RSDateTime.Now);
            }
            else
                return;
            dataModel.Save(stop);
            changesRemaining--;
        }

        /// <summary>
        /// Of two equal stops, removes the one without a stop reason, or the second.
        /// </summary>
        private void HandleDuplicatedStops(ProductionEvent first, ProductionEvent second)
        {
            dynamic duplicate = HasStopReason(second) && !HasStopReason(first) ? first.Item : second.Item;
            Log("Found duplicated stops, removing " + ReportStopModificationData(duplicate));
            DeleteStop(duplicate);
            dataModel.Save(duplicate);
            changesRemaining--;
        }

        /// <summary>
        /// The unit's first other stop that starts at or after the start of the event.
        /// </summary>
        private dynamic GetNextStop(ProductionEvent ev, dynamic unit)
        {
            return ((IEnumerable<IRSProxyItem>)unit.CategorizedStops).Cast<dynamic>()
                .Where(s => !s.Disabled && s != ev.Item && s.IntervalStart != null && s.IntervalStart >= ev.StartTime)
                .OrderBy(s => (DateTime)s.IntervalStart)
                .FirstOrDefault();
        }

        private static void DeleteStop(dynamic stop)
        {
            stop.Disabled = true;
        }

        private static void ChangeStartTime(dynamic stop, DateTime start)
        {
            stop.IntervalStart = start;
        }

        private static void ChangeEndTime(dynamic stop, DateTime? end)
        {
            stop.IntervalEnd = end;
        }
    }
}
