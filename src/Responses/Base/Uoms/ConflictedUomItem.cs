/*
 * Wraps the existing unit of measure given under conflict_with.
 */
using Newtonsoft.Json;

namespace Get.Front.LifePosPlugin.DTO;

public class ConflictedUomItem
{
    [JsonProperty("conflict_with")]
    public UomItem ConflictWith { get; set; }
}
