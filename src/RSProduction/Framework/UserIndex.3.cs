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
				int i = 0;
				foreach (dynamic x in this.environment.Model.GetItems(DataRepositoryShared.RSEntityTypes.RSUser, true).Where(x => !this.excludedUsers.Contains(x.ID))) {
					foreach (dynamic y in x.History) {
						if (y.TimeStamp > RSDateTime.Now.AddDays(-7) && y.Menu != null && y.Menu.Page != null && y.Menu.Page.PageType == 11) {
							i++;
							// Stop at the first qualifying history entry so each user is counted
							// at most once, however many recent report visits they have.
							break;
						}
					}
				}
				return i;
			}
			catch (Exception) {
				// Any failure while counting, including a missing member on the dynamic items,
				// yields zero rather than a partial count.
				return 0;
			}
		}
	}
}
