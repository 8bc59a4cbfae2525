namespace ALNEVIO.RSProduction.Framework.Infrastructure.License {
    /// <summary> When the license is loaded, this will set the interface visibility </summary>
    public class LicenseLoadedMessage {
    }
}
