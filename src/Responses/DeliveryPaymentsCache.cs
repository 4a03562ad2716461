/*
 * Immutable pair of a delivery id and its payments as one string, both set only by the
 * constructor.
 */
namespace Get.Front.LifePosPlugin.DTO;

public class DeliveryPaymentsCache
{
    public DeliveryPaymentsCache(string deliveryId, string deliveryPayments)
    {
        DeliveryId = deliveryId;
        DeliveryPayments = deliveryPayments;
    }

    public string DeliveryId { get; }
    public string DeliveryPayments { get; }
}
