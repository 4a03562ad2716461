// Stand-in for iikoFront's plugin API (Resto.Front.Api): the plain in-memory front behind PluginContext,
// which the host (the example, the tests) sets up and drives as a cashier would.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Delivery;
using Resto.Front.Api.Data.Devices;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public class InMemoryFront
    {
        private readonly string _dataStorageDirectory;
        private readonly ConcurrentDictionary<string, Action<(IViewManager, IReceiptPrinter)>> _pluginsMenu = new();
        private readonly Subject<EntityChangedEventArgs<IDeliveryOrder>> _deliveryOrderChanged = new();
        private readonly Subject<(IReceiptPrinter, IViewManager)> _cafeSessionClosing = new();

        public InMemoryFront(string dataStorageDirectory)
        {
            _dataStorageDirectory = dataStorageDirectory;
            Directory.CreateDirectory(dataStorageDirectory);
        }

        public TerminalsGroup TerminalsGroup { get; set; }
        public Restaurant Restaurant { get; set; }
        public List<PaymentType> PaymentTypes { get; } = new();
        public List<DeliveryOrder> DeliveryOrders { get; } = new();
        public ViewManager ViewManager { get; } = new();
        public ReceiptPrinter ReceiptPrinter { get; } = new();
        public FrontLog Log { get; } = new();
        public ConcurrentQueue<string> Messages { get; } = new();
        public ICollection<string> PluginsMenuButtons => _pluginsMenu.Keys;
        public bool IsShutDown { get; set; }

        public IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged => _deliveryOrderChanged;
        public IObservable<(IReceiptPrinter, IViewManager)> CafeSessionClosing => _cafeSessionClosing;

        public string GetDataStorageDirectoryPath() => _dataStorageDirectory;

        public IDisposable AddButtonToPluginsMenu(string name, Action<(IViewManager, IReceiptPrinter)> callback)
        {
            _pluginsMenu[name] = callback;
            return Disposable.Create(() => _pluginsMenu.TryRemove(name, out _));
        }

        public void AddNotificationMessage(string message, string source) => AddMessage("notification", message, source);
        public void AddErrorMessage(string message, string source) => AddMessage("error", message, source);
        /// <summary>
        /// The display time is ignored in this stub, and the message is queued like any other,
        /// whereas iikoFront shows it for that span.
        /// </summary>
        public void AddErrorMessage(string message, string source, TimeSpan shownFor) => AddMessage("error", message, source);

        public TerminalsGroup GetHostTerminalsGroup() => TerminalsGroup;
        public Restaurant GetHostRestaurant() => Restaurant;
        public IReadOnlyList<PaymentType> GetPaymentTypes() => PaymentTypes;
        public PaymentType GetPaymentTypeById(Guid id) => PaymentTypes.First(p => p.Id == id);
        public IDeliveryOrder GetDeliveryOrderById(Guid id) => DeliveryOrders.First(o => o.Id == id);

        /// <summary>
        /// Any PIN gives credentials in this stub, whereas iikoFront rejects a PIN that matches no
        /// user.
        /// </summary>
        public Credentials AuthenticateByPin(string pin) => new(pin);
        public EditSession CreateEditSession() => new();
        /// <summary>
        /// The edit session is applied whatever the credentials, with none of the permission checks
        /// iikoFront makes.
        /// </summary>
        public void SubmitChanges(Credentials credentials, EditSession editSession) => editSession.Apply();
        public void PayOrder(Credentials credentials, IDeliveryOrder order) => ((DeliveryOrder)order).IsPaid = true;

        // What the cashier does at the front.
        public void PressPluginsMenuButton(string name) => _pluginsMenu[name]((ViewManager, ReceiptPrinter));

        public void SetDeliveryStatus(DeliveryOrder order, DeliveryStatus status)
        {
            order.DeliveryStatus = status;
            _deliveryOrderChanged.OnNext(new EntityChangedEventArgs<IDeliveryOrder>(order));
        }

        public void SetCourier(DeliveryOrder order, IUser courier)
        {
            order.Courier = courier;
            _deliveryOrderChanged.OnNext(new EntityChangedEventArgs<IDeliveryOrder>(order));
        }

        public void CloseCafeSession() => _cafeSessionClosing.OnNext((ReceiptPrinter, ViewManager));

        private void AddMessage(string kind, string message, string source)
        {
            Messages.Enqueue(message);
            Console.WriteLine($"[{kind} from {source}] {message}");
        }
    }
}
