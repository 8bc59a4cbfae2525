namespace ALNEVIO.RSProduction.Framework.Infrastructure.Services
{
    /// <summary>
    /// Translates texts that have no language string; the localization service keeps it.
    /// </summary>
    public interface ITranslationService
    {
    }
}
