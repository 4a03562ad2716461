// Stand-in for iikoFront's plugin API (Resto.Front.Api): the view manager that a plugin shows popups with, and the edit session.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Delivery;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.UI
{
    public interface IReceiptPrinter
    {
    }

    public interface IViewManager
    {
        int ShowChooserPopup(string title, string[] items);
        void ShowOkPopup(string title, string message);
    }

    // Records each popup; a chooser gets the answer that the host set (-1: closed without a choice).
    public class ViewManager : IViewManager
    {
        public ConcurrentQueue<string> Popups { get; } = new();
        public int ChooserAnswer { get; set; } = -1;

        public int ShowChooserPopup(string title, string[] items)
        {
            Show(title + " [" + string.Join(" | ", items) + "]");
            return ChooserAnswer;
        }

        public void ShowOkPopup(string title, string message) => Show(title + ": " + message);

        private void Show(string popup)
        {
            Popups.Enqueue(popup);
            Console.WriteLine("[popup] " + popup);
        }
    }
}

namespace Resto.Front.Api.Editors
{
    // Records its changes; the front's SubmitChanges applies them to the orders.
    public class EditSession
    {
        private readonly List<Action> _changes = new();

        public void AddPaymentItem(decimal sum, object additionalData, PaymentType paymentType, IDeliveryOrder order) =>
            _changes.Add(() => Edit(order).Payments = order.Payments.Append(new PaymentItem { Sum = sum, Type = paymentType }).ToList());

        public void ChangePaymentItemSum(decimal sum, object additionalData, object details, PaymentItem paymentItem, IDeliveryOrder order) =>
            _changes.Add(() => paymentItem.Sum = sum);

        public void ChangeDeliveryComment(string comment, IDeliveryOrder order) =>
            _changes.Add(() => Edit(order).Comment = comment);

        internal void Apply() => _changes.ForEach(change => change());

        private static DeliveryOrder Edit(IDeliveryOrder order) => (DeliveryOrder)order;
    }
}
