/*
 * Unit of measure record that adds a symbol to ItemDTO, plus one page of such records.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Front.LifePosPlugin.DTO;

public class UomItems : PageTokenDTO
{
    [JsonProperty("items")]
    public List<UomItem> Items { get; set; }
}

public class UomItem : ItemDTO
{
    [JsonProperty("symbol")]
    public string Symbol { get; set; }
}
