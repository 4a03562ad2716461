/*
 * Outlet record that adds an address and its legal entity's guid to ItemDTO's name and guid.
 */
using Newtonsoft.Json;

namespace Get.Front.LifePosPlugin.DTO;

public class LegalEntity
{
    [JsonProperty("guid")]
    public string Guid { get; set; }
}

public class OutletItem : ItemDTO
{
    [JsonProperty("address")]
    public string Address { get; set; }

    [JsonProperty("legal_entity")]
    public LegalEntity LegalEntity { get; set; }
}
