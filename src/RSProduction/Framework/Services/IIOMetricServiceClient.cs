/*
 * Contract for a metric client. AddMeasure records a value for a metric at a given time, and
 * StartWorkQueue and StopWorkQueue control a work queue. The query methods return either raw text
 * or DataLogResult lists.
 */
using ALNEVIO.RSProduction.Framework.Collections;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ALNEVIO.RSProduction.Framework.Services
{
	public interface IIOMetricServiceClient
	{
        void AddMeasure(object metric, DateTime time, double value);

        Task<string> GetMeasuresByQueryAsync(string query);

        void StartWorkQueue();

        void StopWorkQueue();

        /// <summary>
        /// Returns a List directly, not a Task. The tag filters, aggregator, window, extraFlux and
        /// bucket default to null, and createEmpty defaults to false.
        /// </summary>
        List<DataLogResult> QueryMeasurementAsync(
            string measurement,
            string field,
            DateTime start,
            DateTime end,
            Dictionary<string, string> tagFilters = null,
            string aggregatorFunction = null,
            TimeSpan? aggregateWindow = null,
            bool createEmpty = false,
            string extraFlux=null,
        string bucketName = null);

        
    }
}
