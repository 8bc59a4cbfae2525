/*
 * Builds report rows of scrap quantities for the producing units found in a report item's
 * dimension intervals. Scraps logged directly on a unit inside an interval are used at their own
 * quantity. Work-time scraps come from the OEE calculation over the collected unit intervals and
 * are scaled by the share of production time that was calculated. Each positive quantity becomes
 * one ReportDataItem that carries the scrap as its payload.
 */
using DataRepositoryShared;
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALNEVIO.RSProduction.Framework.Model
{
	public partial class DataExtractor : IDataExtractor
	{
		public List<ReportDataItem> GetScraps(ReportDataItem item)
		{
			var result = new List<ReportDataItem>();
			List<object> scraps = new List<object>();
			List<ProductionDataInterval> intervals = new List<ProductionDataInterval>();
			// Each interval adds one ProductionDataInterval per producing unit, so a unit found in
			// several intervals is listed once for each.
			foreach (DimensionInterval interval in item.DimensionIntervals)
			{
				IEnumerable<IRSProxyItem> producingUnits = interval.GetEntities(RSEntityTypes.RSProducingUnit);
				List<ProductionDataInterval> unitIntervals = (from x in producingUnits
				select new ProductionDataInterval
				{
					ProducingUnit = x,
					IntervalStart = interval.StartTime,
					IntervalEnd = interval.EndTime
				}).ToList<ProductionDataInterval>();
				if (unitIntervals.Count > 0)
				{
					intervals.AddRange(unitIntervals);
				}
				foreach (dynamic producingUnit in producingUnits)
				{
					// Keeps scraps with TimeStamp in [StartTime, EndTime) and skips any already
					// collected from an earlier interval.
					scraps.AddRange(((RSReferenceCollectionBase)producingUnit.ProducingUnitScraps).Where((IRSProxyItem x) =>
						((dynamic)x).TimeStamp >= interval.StartTime && ((dynamic)x).TimeStamp < interval.EndTime && !scraps.Contains(x)));
				}
			}
			RSOEEDataItem oeeDataItem = new RSOEEDataItem();
			// GetRSOEEDataItem runs only when at least one unit interval exists; otherwise the
			// empty default item is used.
			if (intervals.Count > 0)
			{
				oeeDataItem = RSOEEDataItem.GetRSOEEDataItem(intervals, false);
			}
			foreach (dynamic scrap in scraps.Where((object x) => ((dynamic)x).EntityTypeID == RSEntityTypes.RSProducingUnitScrap).ToList())
			{
				double quantity = scrap.Quantity;
				// With a Factor, the quantity becomes (Quantity + Constant) * Factor, where a
				// Factor of 0 counts as 1: quantity 10 and constant 2 give 12 with factor 0, and 6
				// with factor 0.5.
				if (scrap.ScrapReason != null && TypeHelper.PropertyExist(scrap.ScrapReason, "Factor"))
				{
					quantity = (scrap.Quantity + scrap.ScrapReason.Constant) * (scrap.ScrapReason.Factor == 0 ? 1 : scrap.ScrapReason.Factor);
				}
				// Zero or negative quantities after adjustment produce no row.
				if (quantity > 0.0)
				{
					// GroupSortKey uses Convert.ToInt32, which rounds halves to even, so 2.5
					// becomes 2.
					result.Add(new ReportDataItem
					{
						GroupCaption = scrap.ScrapReason != null ? scrap.ScrapReason.Name : "",
						Color = scrap.ScrapReason != null ? scrap.ScrapReason.Color : null,
						Date = scrap.TimeStamp,
						DisplayPoint = scrap.ProducingUnit.DefaultUnitPrefix + quantity + scrap.ProducingUnit.DefaultUnitSuffix,
						DataPoint = quantity,
						GroupSortKey = Convert.ToInt32(quantity),
						Payload = scrap
					});
				}
			}
			foreach (CalculatedWorkTime workTime in oeeDataItem.CalculatedWorkTimes)
			{
				if (workTime.ProductionTimeDuration_data > 0.0 && workTime.ScrappedUnits_Scheduled_data > 0.0 && workTime.WorkTime.ProducingUnitWorkTimeScraps.Count > 0)
				{
					foreach (dynamic workTimeScrap in workTime.WorkTime.ProducingUnitWorkTimeScraps)
					{
						double quantity = workTimeScrap.Quantity;
						if (workTimeScrap.ScrapReason != null && TypeHelper.PropertyExist(workTimeScrap.ScrapReason, "Factor"))
						{
							quantity = (workTimeScrap.Quantity + workTimeScrap.ScrapReason.Constant) * (workTimeScrap.ScrapReason.Factor == 0 ? 1 : workTimeScrap.ScrapReason.Factor);
						}
						// Scales by calculated time over the work time's full production time,
						// e.g. 30 units, 8 h total, 2 h calculated gives 7.5.
						quantity = quantity / workTime.WorkTime.OEE.ProductionTimeDuration_data * workTime.ProductionTimeDuration_data;
						if (quantity > 0.0)
						{
							result.Add(new ReportDataItem
							{
								GroupCaption = workTimeScrap.ScrapReason != null ? workTimeScrap.ScrapReason.Name : "",
								Color = workTimeScrap.ScrapReason != null ? workTimeScrap.ScrapReason.Color : null,
								Date = workTimeScrap.TimeStamp,
								DisplayPoint = workTimeScrap.ProducingUnitWorkTime.ProducingUnit.DefaultUnitPrefix + quantity + workTimeScrap.ProducingUnitWorkTime.ProducingUnit.DefaultUnitSuffix,
								DataPoint = quantity,
								GroupSortKey = Convert.ToInt32(quantity),
								Payload = workTimeScrap
							});
						}
					}
				}
			}
			// Rows from direct unit scraps come first, then work-time rows, with no sorting.
			return result;
		}
	}
}
