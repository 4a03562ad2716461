/*
 * Refund record: its processing time as a raw string, plus card, cash and total sums that reuse
 * the sale payment types.
 */
using Newtonsoft.Json;

namespace Get.Front.LifePosPlugin.DTO;

public class RefundSaleItemDTO : ItemDTO
{
    [JsonProperty("processed_at")]
    public string ProcessedAt { get; set; }

    [JsonProperty("sum_by_card")]
    public SumByCard SumByCard { get; set; }

    [JsonProperty("sum_by_cash")]
    public SumByCash SumByCash { get; set; }

    [JsonProperty("total_sum")]
    public TotalSum TotalSum { get; set; }
}
