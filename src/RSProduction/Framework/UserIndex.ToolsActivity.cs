/*
 * Measures recent tool usage for users in the framework model. OfficeToolsActivity counts history
 * entries from non-excluded users, and OperatorToolsActivity sums operator-tool clicks across all
 * page diagnostics. Both return zero on any exception, so a failure reads as no activity.
 */
using ALNEVIO.RSProduction.Data.Client.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Dynamic = System.Dynamic;
using DataRepositoryShared;
using ALNEVIO.RSProduction.Framework.UI.Model;

namespace ALNEVIO.RSProduction.Framework
{
    public partial class UserIndex
    {


        public int OfficeToolsActivity()
        {
            try
            {
                int result = 0;

                dynamic users = environment.Model.GetItems(RSEntityTypes.RSUser, true).Where(x => !excludedUsers.Contains(x.ID));

                foreach (dynamic user in users)
                {
                    foreach (dynamic history in user.History)
                    {
                        // Only entries newer than seven days before now count, so one stamped
                        // three days ago is counted and one exactly seven days old is not; entries
                        // without a menu or page are skipped.
                        if (history.TimeStamp > RSDateTime.Now.AddDays(-7) && history.Menu != null && history.Menu.Page != null && history.Menu.OperatorToolsEnabled == false)
                        {
                            result++;
                        }
                    }
                }

                return result;
            }
            catch
            {
                // Any exception, such as a missing dynamic member, discards the partial tally.
                return 0;
            }
        }

        public double OperatorToolsActivity()
        {
            try
            {
                double result = 0;

                foreach (dynamic pageDiagnostic in environment.Model.GetItems(RSEntityTypes.PageDiagnostic, true))
                {
                    // Each diagnostic's clicks add to a double total, and a failure on any item
                    // returns 0.
                    result += pageDiagnostic.OperatorToolsClicks;
                }

                return result;
            }
            catch
            {
                return 0;
            }
        }
    }
}
