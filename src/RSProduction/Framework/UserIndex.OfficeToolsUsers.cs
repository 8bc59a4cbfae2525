/*
 * Counts non-excluded users with an Office Tools history entry, meaning a menu with a page and
 * operator tools disabled. The first method counts only entries from the last seven days, the
 * second counts entries of any age, and any exception makes either return zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework.Data.Model;
using DataRepositoryShared;

namespace ALNEVIO.RSProduction.Framework
{
	public partial class UserIndex
	{


		public int OfficeToolsUniqueActiveUsers()
		{
			try
			{
				int result = 0;
				IEnumerable<IRSProxyItem> userList = from x in environment.Model.GetItems(RSEntityTypes.RSUser, true) where !excludedUsers.Contains(x.ID) select x;
				foreach (IRSProxyItem user in userList)
				{
					foreach (dynamic item in ((dynamic)user).History)
					{
						// The entry must be newer than seven days before now.
						if (item.TimeStamp > RSDateTime.Now.AddDays(-7) && item.Menu != null && item.Menu.Page != null && item.Menu.OperatorToolsEnabled == false)
						{
							result++;
							// Leaving the history loop after the first match counts each user
							// once.
							break;
						}
					}
				}
				return result;
			}

			catch (Exception ex)
			{
				// Any failure, such as a user without a History member, returns 0 and discards the
				// partial count.
				return 0;
			}
		}

		public int OfficeToolsAllUsers()
		{
			try
			{
				int result = 0;
				IEnumerable<IRSProxyItem> userList = from x in environment.Model.GetItems(RSEntityTypes.RSUser, true) where !excludedUsers.Contains(x.ID) select x;
				foreach (IRSProxyItem user in userList)
				{
					// A user counts once for any Office Tools history entry, however old.
					foreach (dynamic item in ((dynamic)user).History)
					{
						if (item.Menu != null && item.Menu.Page != null && item.Menu.OperatorToolsEnabled == false)
						{
							result++;
							break;
						}
					}
				}
				return result;
			}

			catch (Exception ex)
			{
				return 0;
			}
		}
	}
}
