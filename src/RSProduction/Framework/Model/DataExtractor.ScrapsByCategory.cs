/*
 * Totals a producing unit's scraps per scrap reason for a report. Scraps for the time window are
 * fetched, optionally limited to those added by signal, and grouped by reason. Each group becomes
 * one report item whose value, label text and sort key all come from the same weighted sum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Utils;

namespace ALNEVIO.RSProduction.Framework.Model
{
    public partial class DataExtractor : IDataExtractor
    {
        public List<ReportDataItem> GetScrapsByCategory(dynamic producingUnit, DateTime startTime, DateTime? endTime,
            IDataModel model, bool OnlyAddedBySignal = false)
        {
            List<ReportDataItem> scraps = GetScraps(producingUnit, startTime, endTime, model);
            var grouped = scraps
                .Where((scrap) => scrap.Payload.AddedBySignal || !OnlyAddedBySignal)
                .GroupBy(
                    (scrap) => scrap.Payload.ScrapReason,
                    (scrap) => scrap.Payload
                );

            return grouped.Select((g) =>
            {
                var groupedScrap = new ReportDataItem();
                // Each group holds at least one payload, so FirstOrDefault always returns an item
                // here. The group of scraps without a reason has no caption or colour.
                groupedScrap.GroupCaption = g.FirstOrDefault().ScrapReason?.Name;
                groupedScrap.Color = g.FirstOrDefault().ScrapReason?.Color;
                // The label is the weighted sum wrapped in the unit's prefix and suffix.
                groupedScrap.DisplayPoint = producingUnit.DefaultUnitPrefix + g.Sum((x) => 
                    {
                        // A reason with a Factor property weights the quantity as (Quantity +
                        // Constant) * Factor, where a Factor of 0 counts as 1. Without a reason or
                        // Factor, the raw Quantity is used. For example, Quantity 5 with Constant
                        // 1 gives 6 when Factor is 0 and 12 when Factor is 2.
                        return (double)(null != x.ScrapReason && TypeHelper.PropertyExist(x.ScrapReason, "Factor")
                            ? (x.Quantity + x.ScrapReason.Constant) * (x.ScrapReason.Factor == 0
                                ? 1
                                : x.ScrapReason.Factor)
                            : x.Quantity);
                    }) 
                     + producingUnit.DefaultUnitSuffix;

                groupedScrap.DataPoint = g.Sum((x) =>
                    {
                        return (double)(null != x.ScrapReason && TypeHelper.PropertyExist(x.ScrapReason, "Factor")
                            ? (x.Quantity + x.ScrapReason.Constant) * (x.ScrapReason.Factor == 0
                                ? 1
                                : x.ScrapReason.Factor)
                            : x.Quantity);
                    });

                // Math.Round rounds halves to even by default, so a sum of 2.5 gives a key of 2.
                // Convert.ToInt32 throws if the sum is outside the int range.
                groupedScrap.GroupSortKey = Convert.ToInt32(
                    Math.Round(g.Sum((x) =>
                    {
                        return (double)(null != x.ScrapReason && TypeHelper.PropertyExist(x.ScrapReason, "Factor")
                            ? (x.Quantity + x.ScrapReason.Constant) * (x.ScrapReason.Factor == 0
                                ? 1
                                : x.ScrapReason.Factor)
                            : x.Quantity);
                    })));
                return groupedScrap;

            }).ToList();
        }
    }
}
