/*
 * Full sale record as exchanged in JSON. The sale header refers to its outlet and its opener by
 * guid and keeps opened_at and meta as raw strings. It lists PositionItem lines, each with its
 * unit, sale price, total, quantity, tax and category. TotalSum and Outlet are also used by other
 * DTOs in this namespace.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Front.LifePosPlugin.DTO;

public class SalesItemDTO : ItemDTO
{
    [JsonProperty("outlet")]
    public Outlet Outlet { get; set; }

    [JsonProperty("opened_by")]
    public OpenedBy OpenedBy { get; set; }

    [JsonProperty("opened_at")]
    public string OpenedAt { get; set; }

    [JsonProperty("number")]
    public string Number { get; set; }

    [JsonProperty("comment")]
    public string Comment { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("total_sum")]
    public TotalSum TotalSum { get; set; }

    [JsonProperty("positions")]
    public List<PositionItem> Positions { get; set; }

    [JsonProperty("meta")]
    public string Meta { get; set; }
}

public class PositionItem : ItemDTO
{
    [JsonProperty("settlement_subject")]
    public string SettlementSubject { get; set; }

    [JsonProperty("uom")]
    public UomItem Uom { get; set; }

    [JsonProperty("sale_price")]
    public DefaultPrice SalePrice { get; set; }

    [JsonProperty("total_sum")]
    public TotalSum TotalSum { get; set; }

    /// <summary>
    /// Quantity is a double and may be fractional, unlike the int money values in SalePrice and
    /// TotalSum.
    /// </summary>
    [JsonProperty("quantity")]
    public double Quantity { get; set; }

    [JsonProperty("tax")]
    public string Tax { get; set; }

    [JsonProperty("made_in")]
    public string MadeIn { get; set; }

    [JsonProperty("category")]
    public ItemDTO Category { get; set; }
}

public class TotalSum
{
    /// <summary>
    /// An int value; SaleItem and RefundSaleItemDTO reuse this type for their totals.
    /// </summary>
    [JsonProperty("value")]
    public int Value { get; set; }

    [JsonProperty("currency")]
    public string Currency { get; set; }
}

public class Outlet
{
    [JsonProperty("guid")]
    public string Guid { get; set; }
}

public class OpenedBy
{
    [JsonProperty("guid")]
    public string Guid { get; set; }
}
