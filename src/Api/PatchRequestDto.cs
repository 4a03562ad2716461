/*
 * JSON body for a single patch operation with op, path and value fields, all three carried as
 * strings.
 */
using Newtonsoft.Json;

namespace Get.Front.LifePosPlugin.Api
{
    public class PatchRequestDto
    {
        [JsonProperty("op")]
        public string Op { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
