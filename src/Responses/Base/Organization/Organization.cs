/*
 * List of organizations as name and guid pairs, with no paging token.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Front.LifePosPlugin.DTO;

public class Organization
{
    [JsonProperty("items")]
    public List<ItemDTO> Items { get; set; }
}
