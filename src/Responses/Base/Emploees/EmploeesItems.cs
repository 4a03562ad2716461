/*
 * One page of employee records plus the inherited next page token.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Front.LifePosPlugin.DTO;

public class EmploeeItems : PageTokenDTO
{
    [JsonProperty("items")]
    public List<EmploeesItem> Items { get; set; }
}
