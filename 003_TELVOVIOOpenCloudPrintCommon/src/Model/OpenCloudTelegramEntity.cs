using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELVOVIO.OpenCloudPrint.Model
{
    /// <summary>
    /// A telegram posted to the Web API. The fields the controllers read are properties; every
    /// other field is kept as it came, so serialising the entity gives the telegram back.
    /// </summary>
    public class OpenCloudTelegramEntity
    {
        [JsonProperty("key", NullValueHandling = NullValueHandling.Ignore)]
        public string Key { get; set; }

        [JsonProperty("version", NullValueHandling = NullValueHandling.Ignore)]
        public string Version { get; set; }

        [JsonProperty("orderType", NullValueHandling = NullValueHandling.Ignore)]
        public string OrderType { get; set; }

        [JsonProperty("parameters")]
        public TelegramParameters Parameters { get; set; } = new TelegramParameters();

        [JsonExtensionData]
        public IDictionary<string, JToken> OtherFields { get; set; } = new Dictionary<string, JToken>();

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// The "parameters" object of a telegram; fields other than printName are kept as they came.
    /// </summary>
    public class TelegramParameters
    {
        [JsonProperty("printName", NullValueHandling = NullValueHandling.Ignore)]
        public string PrintName { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> OtherFields { get; set; } = new Dictionary<string, JToken>();
    }
}
