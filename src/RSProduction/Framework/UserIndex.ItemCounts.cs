using ALNEVIO.RSProduction.Framework.UI.Model;
using DataRepositoryShared;
using System;
using System.Linq;

namespace ALNEVIO.RSProduction.Framework
{
    public partial class UserIndex
    {
        /// <summary>
        /// Each count asks the model for all items of one type GUID, passing true.
        /// </summary>
        public int InfoScreens()
        {
            return environment.Model.GetItems(new Guid("4e42df11-1f29-466b-b281-e5c3c16571dc"), true).Count();
        }
        public int SavedReports()
        {
            // Keeps only items whose Page is set, with a report page and no Parts; the null check
            // comes first so items without a page are skipped rather than throwing on PageType.
            return environment.Model.GetItems(RSEntityTypes.RSMenuItem, true).Cast<dynamic>().Where(x => x.Page != null && x.Page.PageType == (int)PageType.ReportPageView && x.Parts.Count == 0).Count();
        }
        public int AutoEmails()
        {
            return environment.Model.GetItems(new Guid("d4c42182-871e-4e17-8a1b-f8036ae3ee25"), true).Count();
        }
        public int AutoPrintOuts()
        {
            return environment.Model.GetItems(new Guid("b2e39df1-c2e5-41af-81dc-082e0d409c6a"), true).Count();
        }
    }
}
