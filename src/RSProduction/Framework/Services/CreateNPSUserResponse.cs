/*
 * Holds the person id read from the JSON reply to creating a person.
 */
using Newtonsoft.Json;

namespace ALNEVIO.RSProduction.Framework.Services
{
    public class CreateNPSUserResponse
    {
        [JsonProperty("id")]
        public string ID { get; set; }
    }    
}
