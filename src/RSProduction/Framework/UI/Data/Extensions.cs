/*
 * Extension helpers of two kinds. The interval helpers select DimensionIntervals that overlap a
 * time window and clip them to it, sorted by start. The SyncChanges overloads merge incoming proxy
 * items into a plain list or an observable collection, and handle disabled items by removing or
 * skipping them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALNEVIO.RSProduction.Framework.Data.Model;
using DataRepositoryShared.Syncronization;

namespace ALNEVIO.RSProduction.Framework.UI.Data
{
    public static class Extensions
    {
        /// <summary>
        /// Copies each interval, raising its start to startDate and lowering its end to endDate.
        /// Example: 08:00–12:00 capped to 09:00–10:00 gives 09:00–10:00. Intervals are not dropped,
        /// so filter first if some lie outside the window.
        /// </summary>
        public static List<DimensionInterval> ToCappedList(this IEnumerable<DimensionInterval> query, DateTime startDate, DateTime endDate)
        {
            return query.OrderBy(x => x.StartTime).Select(x =>
            {
                DimensionInterval result = new DimensionInterval();
                result.StartTime = x.StartTime > startDate ? x.StartTime : startDate;
                result.EndTime = x.EndTime < endDate ? x.EndTime : endDate;
                result.ConnectedDimensions = x.ConnectedDimensions;

                return result;

            }).ToList();
        }


        /// <summary>
        /// Lazy overlap test: an interval ending exactly at startDate is excluded, while one
        /// starting exactly at endDate is included.
        /// </summary>
        public static IEnumerable<DimensionInterval> IntersectsInterval(this IEnumerable<DimensionInterval> query, DateTime startDate, DateTime endDate)
        {
            return query.Where(x => x.StartTime <= endDate && x.EndTime > startDate);
        }

        /// <summary>
        /// Matches on both ID and EntityTypeID. Matched source items are removed, then each
        /// non-disabled incoming item is appended. A disabled incoming item therefore deletes its
        /// match without replacing it, and updated items move to the end.
        /// </summary>
        public static void SyncChanges(this IList<IRSProxyItem> source, IEnumerable<IRSProxyItem> items)
        {
            // ToList materializes the lazy Join, so the removals below do not change source while
            // it is being enumerated.
            var replacedItems = source.Join(items, s => new { Id = s.ID, EntityTypeId = s.EntityTypeID }, i => new { Id = i.ID, EntityTypeId = i.EntityTypeID }, (s, i) => s).ToList();

            foreach (var i in replacedItems)
                source.Remove(i);

            foreach (IRSProxyItem item in items)
            {
                if (!item.Disabled)
                    source.Add(item);
            }
        }

        /// <summary>
        /// Matches on ID only. Existing items are kept, not replaced, and a disabled incoming item
        /// removes its match via Remove(item). Incoming items with a new ID are added even when
        /// disabled. ToDictionary throws if two distinct source items share an ID.
        /// </summary>
        public static void SyncChanges(this ALNEVIO.RSProduction.Framework.Collections.RangeObservableCollection<IRSProxyItem> source, IEnumerable<IRSProxyItem> items)
        {
            Dictionary<Guid, IRSProxyItem> existingItems = source.Distinct().ToDictionary(i => i.ID);
            foreach (var item in items)
            {
                if (existingItems.ContainsKey(item.ID))
                {
                    if (item.Disabled)
                        source.Remove(item);
                }
                else
                    source.Add(item);
            }
        }

        /// <summary>
        /// Same rules as the IList overload; each Remove and Add raises its own collection-change
        /// notification.
        /// </summary>
        public static void SyncChanges(this System.Collections.ObjectModel.ObservableCollection<IRSProxyItem> source, IEnumerable<IRSProxyItem> items)
        {
            var replacedItems = source.Join(items, s => new { Id = s.ID, EntityTypeId = s.EntityTypeID }, i => new { Id = i.ID, EntityTypeId = i.EntityTypeID }, (s, i) => s).ToList();

            foreach (var i in replacedItems)
                source.Remove(i);
            
            foreach (IRSProxyItem item in items)
            {
                if (!item.Disabled)
                    source.Add(item);
            }
        }
    }
}
