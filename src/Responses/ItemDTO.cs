/*
 * Base name and guid pair; a null name is left out of serialized JSON.
 */
using Newtonsoft.Json;

namespace Get.Front.LifePosPlugin.DTO;

public class ItemDTO
{
    [JsonProperty("name", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string Name { get; set; }

    [JsonProperty("guid")]
    public string Guid { get; set; }
}
