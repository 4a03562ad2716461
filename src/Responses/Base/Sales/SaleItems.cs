/*
 * One page of sale records, read from the JSON items array.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Front.LifePosPlugin.DTO;

public class SaleItems : PageTokenDTO
{
    [JsonProperty("items")]
    public List<SalesItemDTO> SalesItems { get; set; }
}
