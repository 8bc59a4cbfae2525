/*
 * Abstract base for menu entries: a title plus an observable list of child entries. The list
 * starts empty and can be replaced through its setter.
 */
using System.Collections.ObjectModel;

namespace ALNEVIO.RSProduction.Framework.UI.Model
{
    public abstract class MenuItem
    {
        public string Title
        {
            get;
            set;
        }

        public ObservableCollection<MenuItem> Children
        {
            get { return _children; }
            set { _children = value; }
        }
        private ObservableCollection<MenuItem> _children = new ObservableCollection<MenuItem>();
    }
}
