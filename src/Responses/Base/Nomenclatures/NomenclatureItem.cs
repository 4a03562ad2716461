/*
 * Product record in JSON, adding settlement subject, unit, price, tax, description, origin and
 * category to ItemDTO's name and guid.
 */
using Newtonsoft.Json;

namespace Get.Front.LifePosPlugin.DTO;

public class DefaultPrice
{
    /// <summary>
    /// An int value; ConvertAndSendProductInApi fills it with the price times 100, so 149.99
    /// becomes 14999.
    /// </summary>
    [JsonProperty("value")]
    public int Value { get; set; }

    [JsonProperty("currency")]
    public string Currency { get; set; }
}

public class NomenclatureItem : ItemDTO
{
    [JsonProperty("settlement_subject")]
    public string SettlementSubject { get; set; }

    [JsonProperty("uom")]
    public UomItem Uom { get; set; }

    [JsonProperty("default_price")]
    public DefaultPrice DefaultPrice { get; set; }

    [JsonProperty("tax")]
    public string Tax { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    [JsonProperty("made_in")]
    public string MadeIn { get; set; }

    [JsonProperty("category")]
    public ItemDTO Category { get; set; }
}
