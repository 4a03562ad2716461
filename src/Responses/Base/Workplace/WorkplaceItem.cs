/*
 * Workplace record: ItemDTO's name and guid plus a workplace type.
 */
using Newtonsoft.Json;

namespace Get.Front.LifePosPlugin.DTO
{
    public class WorkplaceItem : ItemDTO
    {
        [JsonProperty("workplace_type")]
        public string WorkplaceType { get; set; }
    }
}
