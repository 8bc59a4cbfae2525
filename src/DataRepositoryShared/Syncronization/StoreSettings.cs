using System.Collections.Generic;

namespace DataRepositoryShared.Syncronization
{
    /// <summary>
    /// The hubs this client knows, the main hub first.
    /// </summary>
    public class StoreSettings
    {
        public List<KnownHub> KnownHubs { get; set; } = new List<KnownHub>();
    }

    /// <summary>
    /// A hub's address as host:port.
    /// </summary>
    public class KnownHub
    {
        public string URL { get; set; }
    }
}
