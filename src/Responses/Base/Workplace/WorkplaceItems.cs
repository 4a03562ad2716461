/*
 * One page of workplace records plus the inherited next page token.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Front.LifePosPlugin.DTO
{
    public class WorkplaceItems : PageTokenDTO
    {
        [JsonProperty("items")]
        public List<WorkplaceItem> Items { get; set; }
    }
}
