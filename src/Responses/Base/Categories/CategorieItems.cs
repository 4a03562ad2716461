/*
 * One page of categories plus the next page token inherited from PageTokenDTO.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Front.LifePosPlugin.DTO;

public class CategorieItems : PageTokenDTO
{
    [JsonProperty("items")]
    public List<ItemDTO> Items { get; set; }
}
