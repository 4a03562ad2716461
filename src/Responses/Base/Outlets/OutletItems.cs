/*
 * One page of outlet records plus the inherited next page token.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Front.LifePosPlugin.DTO;

public class OutletItems : PageTokenDTO
{
    [JsonProperty("items")]
    public List<OutletItem> Items { get; set; }
}
