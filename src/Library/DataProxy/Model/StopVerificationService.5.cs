using System;
using ALNEVIO.RSProduction.Framework.Data.Model;

namespace Library.DataProxy.Model
{
	public partial class StopVerificationService
	{
		/// <summary>
		/// Trims the current stop's end time at most once per call: the first matching rule saves
		/// and returns, so a categorized next event wins over the worktime check, which wins over
		/// the next-stop check.
		/// </summary>
		private void HandleOverlapping(object unit, ProductionEvent currentEvent, ProductionEvent nextEvent, DateTime nextEventStart)
		{
			if (IsCategorizedStop(nextEvent))
			{
				Log("Found overlapping stops - adjusting end time");
				var uncheckedUnit = (dynamic) currentEvent.Item;
				ChangeEndTime(uncheckedUnit, nextEventStart);
				dataModel.Save(uncheckedUnit);
				changesRemaining--;
				return;
			}

			var isWorktimeEvent = WorkTimeIsOngoing(currentEvent, (dynamic) unit);
			if (isWorktimeEvent)
			{
				var withoutSetups = WorkTimeIsOngoingAndNoSetupCycles(currentEvent, (dynamic) unit);
				// Ongoing worktime with setup cycles leaves the stop untouched and skips the
				// next-stop check.
				if (!withoutSetups)
					return;

				Log("Found stop overlapping with worktime - adjusting end time");
				var uncheckedUnit = (dynamic) currentEvent.Item;
				ChangeEndTime(uncheckedUnit, nextEventStart);
                dataModel.Save(uncheckedUnit);
				changesRemaining--;
				return;
			}

			var overlappingStop = GetNextStop(currentEvent, (dynamic) unit);
			// Trims only on a real overlap; a next stop starting at or after this end time changes
			// nothing.
			if (overlappingStop != null && overlappingStop.IntervalStart < currentEvent.EndTime)
			{
				Log("Found stop overlapping with next stop - adjusting end time");
				var uncheckedUnit = (dynamic) currentEvent.Item;
				ChangeEndTime(uncheckedUnit, overlappingStop.IntervalStart);
                dataModel.Save(uncheckedUnit);
				changesRemaining--;
			}
		}
	}
}
