namespace DataRepositoryShared.Validation
{
    /// <summary>
    /// Checks the data a page edits.
    /// </summary>
    public interface IDataValidator
    {
    }
}
