namespace ALNEVIO.RSProduction.Framework.Services
{
    /// <summary>
    /// The outcome of a configuration check.
    /// </summary>
    public interface IValidatorResult
    {
        bool IsValid { get; }
        string ResultDescription { get; }
    }
}
