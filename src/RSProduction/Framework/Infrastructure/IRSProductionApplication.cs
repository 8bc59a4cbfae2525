namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    /// <summary>
    /// The application shell the framework runs in.
    /// </summary>
    public interface IRSProductionApplication
    {
        void RestartApplication(bool isCriticalError, int delaySeconds, bool showDialog = true);
        void ShowMessagePrompt(string title, string message);
    }
}
