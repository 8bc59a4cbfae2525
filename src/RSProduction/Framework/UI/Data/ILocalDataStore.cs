namespace ALNEVIO.RSProduction.Framework.UI.Data
{
    /// <summary>
    /// The folders of this machine the program keeps its files in.
    /// </summary>
    public interface ILocalDataStore
    {
        string GetCurrentDataDirectory();
        string GetApplicationDirectory();
    }
}
