/*
 * Contract with a single method that sends NPS items to an API.
 */
namespace ALNEVIO.RSProduction.Framework.Services
{
    public interface INPSService
    {
        void SendNPSItemsToApi();
    }
}
