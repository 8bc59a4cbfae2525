using ALNEVIO.RSProduction.Framework.UI.Model;
using DataRepositoryShared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALNEVIO.RSProduction.Framework {
    public partial class UserIndex {
        /// <summary>
        /// Returns 
        /// 0 : if failed or no value
        /// else    : number of report menus used in each of four weeks with shifts
        /// </summary>
        /// <returns></returns>
        public int RegularlyUsedReports() {
            try {
                var reportMenusPerWeek = new List<dynamic>();
                var menuEvents = environment.Model.GetItems(new Guid("1ce65234-4693-4ae4-8c82-40c4349eee0d"), true);
                var shifts = environment.Model.GetItems(RSEntityTypes.RSShiftInstance, true).Cast<dynamic>().Where(x => x.IntervalEnd != null && x.IntervalStart != null && x.IntervalEnd > x.IntervalStart && x.IntervalStart < x.IntervalEnd);
                int weeks = 0;
                foreach (var w in Enumerable.Range(0, 4)) {
                    foreach (var d in Enumerable.Range(0, 7)) {
                        // A week whose window overlaps no shift is skipped by advancing weeks, so
                        // only weeks with shifts are measured.
                        if (shifts.Where(x => x.IntervalStart < DateTime.Today.AddDays((weeks * -7) - (1 * (int)DateTime.Today.DayOfWeek) + 1 + d) && x.IntervalEnd > DateTime.Today.AddDays((weeks + 1) * -7 - (1 * (int)DateTime.Today.DayOfWeek) + 1 + d)).Count() == 0) {
                            weeks++;
                            // The counter covers both measured and skipped weeks, so the search
                            // gives up once it passes 12.
                            if (weeks > 12) {
                                return 0;
                            }
                        }
                        else {
                            break;
                        }
                    }
                    // Each menu is added at most once per week through Distinct, so one week can
                    // never count twice. For example, on a Wednesday (DayOfWeek 3) with weeks 0,
                    // the window runs from Today-9 up to Today-2, the Monday that ends it.
                    foreach (var menu in menuEvents.Cast<dynamic>().Where(x => x.TimeStamp >= DateTime.Today.AddDays((weeks + 1) * -7 - (1 * (int)DateTime.Today.DayOfWeek) + 1) && x.TimeStamp < DateTime.Today.AddDays(weeks * -7 - (1 * (int)DateTime.Today.DayOfWeek) + 1) && x.Menu != null && x.Menu.Page != null && x.Menu.Page.PageType == (int)PageType.ReportPageView).Select(x => x.Menu).Distinct()) {
                        reportMenusPerWeek.Add(menu);
                    }
                    weeks++;
                }
                // A menu needs four entries, meaning it was seen in all four measured weeks.
                return reportMenusPerWeek.GroupBy(x => x).Where(x => x.Count() >= 4).Count();
            }
            catch (Exception) {
                // Any failure, including a dynamic member lookup error, is reported as 0.
                return 0;
            }
        }
    }
}
