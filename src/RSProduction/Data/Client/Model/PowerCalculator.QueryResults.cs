/*
 * Runs a metrics query synchronously and turns its JSON reply into DataLogResult items, each
 * holding a tag dictionary and a list of timestamped values. Separately, SumColumns collapses a
 * frame into one time series by summing each row.
 */
using System;
using System.Collections.Generic;
using ALNEVIO.RSProduction.Framework.Services;
using Deedle;
using ALNEVIO.RSProduction.Framework.Collections;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    public partial class PowerCalculator : IPowerCalculator
    {
        private List<DataLogResult> LoadAndDeserializeData(string query)
        {
            var response = ioMetricClient.GetMeasuresByQueryAsync(query);

            // Blocks the calling thread until the query completes, so Result then holds the raw
            // JSON text.
            response.Wait();

            dynamic jsonResult = Newtonsoft.Json.JsonConvert.DeserializeObject(response.Result);

            // A JSON null reply gives an empty list instead of failing in the loop.
            if (jsonResult == null)
                return new List<DataLogResult>();

            var result = new List<DataLogResult>();

            foreach (var item in jsonResult)
            {
                var tags = new Dictionary<string,string>();
                foreach (var tag in item.tags)
                {
                    // Dictionary.Add throws if a tag name appears twice.
                    tags.Add(tag.Name, tag.Value.ToString());
                }

                var values = new List<DataLogValue>();

                foreach (var dataValue in item.values)
                {
                    // Each timestamp is converted to local time before it is stored.
                    values.Add(new DataLogValue(dataValue.time.Value.ToLocalTime(), dataValue.value.Value));
                }

                result.Add(new DataLogResult(tags, values));
            }

            return result;
        }

        private Series<DateTime, double> SumColumns(Frame<DateTime, int> frame)
        {
            var values = new List<DataLogValue>();

            foreach (var row in frame.RowKeys)
            {
                // Sums the row across all columns, e.g. values 2, 3 and 5 give 10 at that
                // timestamp.
                values.Add(new DataLogValue(row, frame.GetRow<double>(row).Sum()));
            }

            return CreateTimeSerie(values);
        }
    }
}
