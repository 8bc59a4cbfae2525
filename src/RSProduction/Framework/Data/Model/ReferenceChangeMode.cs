namespace ALNEVIO.RSProduction.Framework.Data.Model
{
    /// <summary>
    /// How a reference is set: ReCreate replaces the referenced item.
    /// </summary>
    public enum ReferenceChangeMode
    {
        ReCreate
    }
}
