namespace DataProxyShared.Interfaces
{
    /// <summary>
    /// The data access a page configuration uses.
    /// </summary>
    public interface IDataProxy
    {
    }
}
