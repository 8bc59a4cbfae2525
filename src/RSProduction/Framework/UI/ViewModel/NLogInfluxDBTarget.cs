using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.UI.Model;

namespace ALNEVIO.RSProduction.Framework.UI.ViewModel
{
    /// <summary>
    /// The log target for the installation's time-series store; the data manager hands it the
    /// log and the environment once the framework is initialised.
    /// </summary>
    public static class NLogInfluxDBTarget
    {
        private static IEnvironment environment;

        public static ILog Log { get; set; }

        public static void SetGSEnvironment(IEnvironment gsEnvironment)
        {
            environment = gsEnvironment;
        }
    }
}
