using System.Collections.ObjectModel;

namespace ALNEVIO.RSProduction.Framework.Collections
{
    /// <summary>
    /// The observable list the pages bind their items to.
    /// </summary>
    public class RangeObservableCollection<T> : ObservableCollection<T>
    {
    }
}
