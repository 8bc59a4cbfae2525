    /*
     * Helpers that turn logged readings into Deedle time series and back, crop them to a time
     * window, build a fixed time grid and turn summed values into energy. CropListToStartAndEnd
     * and ConvertToDataLogList share CreateTimeSerie, so both read readings in the same key order.
     */
    using System;
using System.Collections.Generic;
using System.Linq;
using ALNEVIO.RSProduction.Framework.Collections;
using ALNEVIO.RSProduction.Framework.Data.Model;
using Deedle;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    public partial class PowerCalculator : IPowerCalculator
    {
        private IEnumerable<DataLogValue> CropListToStartAndEnd(DateTime start, DateTime end, IEnumerable<DataLogValue> values)
        {
            // With no readings, a flat zero line across the window is returned, so callers still
            // get both boundary points.
            if (values.Count() == 0)
            {
                return new DataLogValue[] {new DataLogValue(start, 0), new DataLogValue(end, 0)};
            }

            var series = CreateTimeSerie(values);
            var beforeStart = series.Before(start);
            var between = series.Between(start, end);
            var beforeEnd = series.Before(end);

            var croppedList = ConvertToDataLogList(between); // Always Included

            // A missing start point is filled with the last reading before start, or 0. Example:
            // readings 09:50=5 and 10:30=7 with window 10:00–11:00 give 10:00=5, 10:30=7 and
            // 11:00=7.
            if (between.IsEmpty || between.FirstKey() != start)
            {
                if (beforeStart.IsEmpty == false)
                {
                    croppedList.Add(new DataLogValue(start, beforeStart.LastValue()));
                }
                else
                {
                    croppedList.Add(new DataLogValue(start, 0));
                }
            }

            if (between.IsEmpty || between.LastKey() != end)
            {
                if (beforeEnd.IsEmpty == false)
                {
                    croppedList.Add(new DataLogValue(end, beforeEnd.LastValue()));
                }
                else
                {
                    croppedList.Add(new DataLogValue(end, 0));
                }
            }

            // The boundary points are appended after the inner ones, so sorting puts start first
            // and end last.
            return croppedList.OrderBy(x => x.Time);
        }
        private static List<DateTime> GenerateTimeGroups(DateTime start, DateTime end, TimeSpan period)
        {
            var groups = new List<DateTime>();
            var current = start;

            // End is included when a step lands on it exactly: 10:00 to 11:00 every 30 minutes
            // gives 10:00, 10:30 and 11:00.
            while (current <= end)
            {
                groups.Add(current);
                current += period;
            }

            return groups;
        }

        private Series<DateTime, double> ResampleDataLogValuesToSeries(IEnumerable<DateTime> dates, IEnumerable<DataLogValue> dataLogValues)
        {
            return CreateTimeSerie(dataLogValues);
        }

        private List<DataLogValue> ConvertToDataLogList(Series<DateTime, double> series)
        {
            var list = new List<DataLogValue>();

            // A null series gives an empty list.
            if (series != null)
            {
                foreach (var key in series.Keys)
                {
                    if (series.ContainsKey(key))
                    {
                        list.Add(new DataLogValue(key, series[key]));
                    }
                }
            }

            return list;
        }

        private double CalculatekWh(Series<DateTime, double> series, TimeSpan period)
        {
            // Values 2 and 4 with a 15-minute period give 6 × 0.25 = 1.5.
            return series.Sum() * period.TotalHours;
        }

        private string GetUTCString(DateTime dateTime)
        {
            // A DateTime of Unspecified kind is treated as local time by ToUniversalTime, and
            // fractions of a second are dropped.
            return dateTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
           }
    }
}
