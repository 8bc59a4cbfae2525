/*
 * Counts non-excluded users who opened a report page view in the past seven days, returning zero
 * if anything throws.
 */
using ALNEVIO.RSProduction.Data.Client;
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.UI.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALNEVIO.RSProduction.Framework {
	public partial class UserIndex {





		public int UsersLookingAtReports() {
			try {
				int userCount = 0;
				foreach (dynamic user in this.environment.Model.GetItems(DataRepositoryShared.RSEntityTypes.RSUser, true).Where(x => !this.excludedUsers.Contains(x.ID))) {
					foreach (dynamic historyEntry in user.History) {
						// Menu and Page are checked for null before reading PageType; entries
						// without them are skipped.
						if (historyEntry.TimeStamp > RSDateTime.Now.AddDays(-7) && historyEntry.Menu != null && historyEntry.Menu.Page != null && historyEntry.Menu.Page.PageType == (int)PageType.ReportPageView) {
							userCount++;
							// Stop at the first match so each user adds at most one.
							break;
						}
					}
				}
				return userCount;
			}
			catch (Exception) {
				return 0;
			}
		}
	}
}
