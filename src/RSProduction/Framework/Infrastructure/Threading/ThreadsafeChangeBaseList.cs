using DataRepositoryShared.Syncronization;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.Threading
{
    /// <summary>
    /// The changes of the model waiting to be sent or merged.
    /// </summary>
    public class ThreadsafeChangeBaseList : ThreadsafeGenericList<ChangeBase>
    {
    }
}
