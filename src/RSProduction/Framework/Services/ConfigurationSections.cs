namespace ALNEVIO.RSProduction.Framework.Services
{
    /// <summary>
    /// The parts of the configuration a check belongs to.
    /// </summary>
    public enum ConfigurationSections
    {
        Global,
        EquipmentSettings,
        Installation
    }
}
