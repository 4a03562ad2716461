/*
 * Payment breakdown of a sale. The card and cash sums carry decimal values, while the shared
 * TotalSum type holds an int value. SumByCard and SumByCash have identical shapes.
 */
using Newtonsoft.Json;

namespace Get.Front.LifePosPlugin.DTO;

public class SaleItem : ItemDTO
{
    [JsonProperty("sum_by_card")]
    public SumByCard SumByCard { get; set; }

    [JsonProperty("sum_by_cash")]
    public SumByCash SumByCash { get; set; }

    [JsonProperty("total_sum")]
    public TotalSum TotalSum { get; set; }
}

public class SumByCard
{
    [JsonProperty("currency")]
    public string Currency { get; set; }

    [JsonProperty("value")]
    public decimal Value { get; set; }
}

public class SumByCash
{
    [JsonProperty("currency")]
    public string Currency { get; set; }

    [JsonProperty("value")]
    public decimal Value { get; set; }
}
