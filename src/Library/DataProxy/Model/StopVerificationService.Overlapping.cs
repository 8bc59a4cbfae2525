/*
 * Trims a stop's end time when it overlaps a following event, choosing the new end from one of
 * three cases in turn, then saves the stop and decrements the shared changesRemaining counter.
 */
using System;
using ALNEVIO.RSProduction.Framework.Data.Model;

namespace Library.DataProxy.Model
{
	public partial class StopVerificationService
	{
		/// <summary>
		/// Each call makes at most one adjustment, because each branch that saves returns or ends
		/// the method.
		/// </summary>
		private void HandleOverlapping(dynamic unit, ProductionEvent currentEvent, ProductionEvent nextEvent, DateTime nextEventStart)
		{
			if (IsCategorizedStop(nextEvent))
			{
				Log("Found overlapping stops - adjusting end time");
				var stop = currentEvent.Item;
				ChangeEndTime(stop, nextEventStart);
				dataModel.Save(stop);
				changesRemaining--;
				return;
			}

			var isWorktimeEvent = WorkTimeIsOngoing(currentEvent, unit);
			if (isWorktimeEvent)
			{
				var withoutSetups = WorkTimeIsOngoingAndNoSetupCycles(currentEvent, unit);
				// If setup cycles exist during the ongoing worktime, the stop is left unchanged.
				if (!withoutSetups)
					return;

				Log("Found stop overlapping with worktime - adjusting end time");
				var stop = currentEvent.Item;
				ChangeEndTime(stop, nextEventStart);
                dataModel.Save(stop);
				changesRemaining--;
				return;
			}

			var overlappingStop = GetNextStop(currentEvent, unit);
			// For example, a next stop starting 10:05 against a current end of 10:10 trims the end
			// to 10:05.
			if (overlappingStop != null && overlappingStop.IntervalStart < currentEvent.EndTime)
			{
				Log("Found stop overlapping with next stop - adjusting end time");
				var stop = currentEvent.Item;
				ChangeEndTime(stop, overlappingStop.IntervalStart);
                dataModel.Save(stop);
				changesRemaining--;
			}
		}
	}
}
