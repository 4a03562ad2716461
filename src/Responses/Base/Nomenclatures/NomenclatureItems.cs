/*
 * One page of nomenclature items plus the inherited next page token.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Front.LifePosPlugin.DTO;

public class NomenclatureItems : PageTokenDTO
{
    [JsonProperty("items")]
    public List<NomenclatureItem> Items { get; set; }
}
