/*
 * List of sale payment breakdowns, with no next page token.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Front.LifePosPlugin.DTO;

public class SalePaymentItemsDTO
{

    [JsonProperty("items")]
    public List<SaleItem> SaleItems { get; set; }
}
