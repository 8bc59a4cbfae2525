/*
 * Defines the kinds of page a menu entry can open, and a menu entry holding what such a page
 * needs: IDs, a queryable RSEntity data context, a URL, the page kind, XAML content and
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataRepositoryShared;
using DataRepositoryShared.Data;

namespace ALNEVIO.RSProduction.Framework.UI.Model
{
    /// <summary>
    /// GridView is 1, so the following members count up from 2 and no member has the value 0; a
    /// default PageType matches no named member.
    /// </summary>
    public enum PageType { GridView = 1, ExceptionView,EditView, SimpleXamlReportView, MessageView, WorkFlowEditorView, DiagnosticsView, ThumbnailView, EntityModelView, ViewModel, ReportPageView, XamlView, InteractiveConsole,ExternalPageView,
                           PartsManager,ShowDetails,PDFViewer}

    public class PageMenuItem : MenuItem
    {
        public Guid MenuID { get; set; }
        public IQueryable<RSEntity> DataContext
        {
            get;
            set;
        }

        public string URL
        {
            get;
            set;
        }

        public PageType ViewType
        {
            get;
            set;
        }

        public RSXAMLString ViewContent
        {
            get;
            set;
        }

        public Guid ID
        {
            get;
            set;
        }

        /// <summary>
        /// Has no initializer, so it is null until set.
        /// </summary>
        public Dictionary<string, object> Parameters
        {
            get;
            set;
        }
    }
}
