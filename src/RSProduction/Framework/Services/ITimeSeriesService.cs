using System;
using System.Collections.Generic;
using ALNEVIO.RSProduction.Framework.Collections;

namespace ALNEVIO.RSProduction.Framework.Services
{
    /// <summary>
    /// Time series keyed by their dimensions.
    /// </summary>
    public interface ITimeSeriesService
    {
        /// <summary>
        /// dimensions is a params array, so a call without dimensions passes an empty array.
        /// </summary>
        void AddValue(DateTime time, double value, params string[] dimensions);
        IEnumerable<DataLogValue> GetValues(DateTime start, DateTime end, params string[] dimensions);
        IEnumerable<DataLogResult> GetDataLogResults(DateTime start, DateTime end, params string[] dimensions);
        DataLogResult GetDataLogValues(DateTime start, DateTime end, long hash);
        IEnumerable<DataLogResult> GetEmptyDataLogResults(params string[] dimensions);
        IEnumerable<DataLogResult> GetEmptyDataLogResults(DateTime start, DateTime end, params string[] dimensions);
    }
}
