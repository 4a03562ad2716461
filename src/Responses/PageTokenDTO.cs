/*
 * Base for paged results, holding the token for the next page.
 */
using Newtonsoft.Json;

namespace Get.Front.LifePosPlugin.DTO;

public class PageTokenDTO
{
    [JsonProperty("next_page_token")]
    public string PageToken { get; set; }
}
