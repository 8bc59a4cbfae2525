namespace ALNEVIO.RSProduction.Framework.Infrastructure.License {
    /// <summary>
    /// A message to update the UI status accordingly 
    /// </summary>
    public class ProductFeatureConfigurationChangedMessage {
    }
}
