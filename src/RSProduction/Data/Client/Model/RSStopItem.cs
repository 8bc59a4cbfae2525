using DataRepositoryShared.Data;
using ALNEVIO.RSProduction.Framework.Data.Model;

namespace ALNEVIO.RSProduction.Data.Client.Model
{
    /// <summary>
    /// A stop of a producing unit.
    /// </summary>
    public class RSStopItem : RSProxyItem
    {
        public RSStopItem()
            : base(new RSEntity())
        {
        }
    }
}
