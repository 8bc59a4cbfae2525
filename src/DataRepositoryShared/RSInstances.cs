using System;

namespace DataRepositoryShared
{
    /// <summary>
    /// The ids of the records that the program names.
    /// </summary>
    public static class RSInstances
    {
        public static readonly Guid RSSuperAdmin = new Guid("6a0c0ad2-3b1e-4c52-9f0e-1d2b8f6e7a41");
    }
}
