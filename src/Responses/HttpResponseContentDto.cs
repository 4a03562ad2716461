/*
 * Maps the "code" field of a JSON response body.
 */
using Newtonsoft.Json;

namespace Get.Front.LifePosPlugin.DTO;

public class HttpResponseContentDto
{
    [JsonProperty("code")]
    public string Code { get; set; }
}
