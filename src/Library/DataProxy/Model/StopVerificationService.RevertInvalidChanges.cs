using System;
using DataRepositoryShared;
using ALNEVIO.RSProduction.Framework.Infrastructure.Event;
using ALNEVIO.RSProduction.Framework.Data.Model;

namespace Library.DataProxy.Model
{
    public partial class StopVerificationService
    {
        private static StopVerificationService instance = null;
        private static readonly TimeSpan FutureDataThreshold = TimeSpan.FromDays(1.0);

        /// <summary>
        /// Puts back the value a stop had before an edit made it invalid. Returns true when it
        /// reverted or disabled the stop, false when it took no action, such as a start with a null
        /// old value or a change to another field.
        /// </summary>
        private bool RevertInvalidStopChanges(ModelEvent modelEvent, dynamic stop)
        {
            if (modelEvent.Change.OldValueSet)
            {
                if (modelEvent.Change.FieldID == RSEntityTypes.RSCategorizedStop_IntervalStart)
                {
                    Log(string.Format("Stop is invalid, reverting IntervalStart to value before change {0}", stop.ID));
                    if (modelEvent.Change.OldValue == null)
                    {
                        return false;
                    }
                    else
                    {
                        ChangeStartTime(stop, (DateTime)modelEvent.Change.OldValue);
                        dataModel.Save(stop);
                        return true;
                    }
                }
                else if (modelEvent.Change.FieldID == RSEntityTypes.RSCategorizedStop_IntervalEnd)
                {
                    Log(string.Format("Stop is invalid, reverting IntervalEnd to value before change {0}", stop.ID));
                    // The old end may be null, so a stop can return to having no end time.
                    ChangeEndTime(stop, modelEvent.Change.OldValue as DateTime?);
                    dataModel.Save(stop);
                    return true;
                }
                return false;
            }

            //If we make it this far then there was no specific start/end time to revert to.  Need to remove the stop.
            Log(string.Format("Stop is invalid, removing it {0}", stop.ID));
            // Disables the stop through the event's item rather than the dynamic stop.
            modelEvent.Item.Disabled = true;
            dataModel.Save(stop);
            return true;
        }

    }
}
