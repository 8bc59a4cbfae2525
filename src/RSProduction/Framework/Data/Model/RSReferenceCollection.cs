namespace ALNEVIO.RSProduction.Framework.Data.Model
{
    /// <summary>
    /// A many reference to items of the proxy type T.
    /// </summary>
    public class RSReferenceCollection<T> : RSReferenceCollectionBase
    {
    }
}
