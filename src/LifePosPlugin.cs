/*
 * Connects the iiko front's delivery orders to the LifePOS service through ApiClient. When a
 * delivery goes on its way, SendDelivery builds a sale from its product lines, its courier (as a
 * LifePOS employee) and the outlet, posts it, and records the order id with its courier id in a
 * persisted sent cache. A timer polls the LifePOS status of every sent entry under a lock. A Paid
 * or Closed sale makes PayDelivery add matching payments in iiko, pay the order, and move the
 * entry into a paid cache keyed by order number. Closing or cancelling a still-sent order deletes
 * its sale, and a paid order returning to New status is refunded from the paid cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BeOpen.Front.UI;
using Common.Cache;
using Get.Front.LifePosPlugin.Api;
using Get.Front.LifePosPlugin.DTO;
using Get.Front.LifePosPlugin.Properties;
using Get.Front.LifePosPlugin.WPF;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Delivery;
using Resto.Front.Api.Data.Devices;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Get.Front.LifePosPlugin
{
    [PluginLicenseModuleId(21016318)]
    public class LifePosPlugin : IFrontPlugin, IDisposable
    {
        /// <summary>
        /// Holds every notification and menu subscription made in the constructor so that Dispose
        /// can release them together.
        /// </summary>
        private readonly CompositeDisposable _subscriptions;
        /// <summary>
        /// Loaded once in the constructor and not reassigned elsewhere in this class. SendDelivery
        /// checks it first and goes to the API only for products missing from it.
        /// </summary>
        private List<NomenclatureItem> _globalNomenclatureItems;
        /// <summary>
        /// Static, so the path is built from the host's data storage directory when the type is
        /// first used. The file's existence decides which startup message is shown and whether
        /// ChangeSettings asks before re-registering.
        /// </summary>
        private static readonly string _dataPath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(),
            "AutorizationData.json");

        /// <summary>
        /// Keeps a reference to the most recently opened registration window.
        /// </summary>
        private static RegistrationWPF Dialog { get; set; }
        /// <summary>
        /// Serializes timer callbacks, so a slow CheckOrderForPaid run cannot overlap the next tick
        /// while PayDelivery edits orders and both caches.
        /// </summary>
        private readonly object _paidOrdersCheckLock = new();

        /// <summary>
        /// Maps a delivery order id string to the id of the courier the sale was sent with. An
        /// entry means the sale exists in LifePOS and is still awaiting payment. It is persisted to
        /// a JSON file and emptied when the cafe session closes.
        /// </summary>
        private readonly SerializableCache<string, string> _sentDeliveryOrdersCache = new(
            Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "SentDeliveryOrdersCache.json"));

        /// <summary>
        /// Maps a delivery order number (not its id) to the LifePOS sale id plus the serialized
        /// payment split. RefundDelivery reads it to rebuild the refund, and SendDelivery uses it
        /// to skip orders already paid.
        /// </summary>
        private readonly SerializableCache<string, DeliveryPaymentsCache> _paidDeliveryOrdersCache = new(
            Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "PaidDeliveryOrdersCache.json"));

        public LifePosPlugin()
        {
            // The global handlers are attached before the try, so they stay registered even if a
            // later step fails and the plugin shuts itself down.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            try
            {
                var subscriptions = new CompositeDisposable();
                // Adds a plugins-menu entry that opens the settings and registration flow.
                subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu("LifePOS: Настройка",
                    obj => ChangeSettings(obj)));
                // DeliveryOrderChanged fires on any change, so SendDelivery can run many times for
                // one OnWay order. The caches and the sales lookup inside it stop the same order
                // from being sent twice.
                subscriptions.Add(PluginContext.Notifications.DeliveryOrderChanged
                    .Where(e => e.Entity.DeliveryStatus == DeliveryStatus.OnWay).Subscribe(d => SendDelivery(d.Entity)));
                // At cafe session close the sent cache is emptied; see OnCafeSessionClose.
                subscriptions.Add(
                    PluginContext.Notifications.CafeSessionClosing.Subscribe(OnCafeSessionClose));
                // A closed or cancelled order that is still in the sent cache, meaning it was not
                // paid through LifePOS, gets its LifePOS sale deleted.
                subscriptions.Add(PluginContext.Notifications.DeliveryOrderChanged
                    .Where(s => s.Entity.DeliveryStatus == DeliveryStatus.Closed ||
                                s.Entity.DeliveryStatus == DeliveryStatus.Cancelled)
                    .Subscribe(d => OnDeliveryOrderCloseOrDelete(d.Entity)));
                // An order whose status becomes New is checked against the paid cache. If it is
                // there, the LifePOS payment is refunded.
                subscriptions.Add(PluginContext.Notifications.DeliveryOrderChanged
                    .Where(s => s.Entity.DeliveryStatus == DeliveryStatus.New)
                    .Subscribe(d => OnDeliveryOrderRefund(d.Entity)));
                _subscriptions = subscriptions;

                // The callback catches and logs everything, so an exception during one check does
                // not escape the timer thread. The lock keeps runs from overlapping.
                OrderCheckTimer.SetTimer(new Timer(obj =>
                {
                    try { lock (_paidOrdersCheckLock) CheckOrderForPaid(); }
                    catch (Exception e) { PluginContext.Log.Error("Get error in CheckOrderForPaid " + e.Message + Environment.NewLine + e.StackTrace); }
                }));
                // The first check starts immediately. The period is read in seconds and converted
                // to milliseconds, so a setting of 30 gives a 30000 ms period.
                OrderCheckTimer.StartTimer(0, Settings.Default.PaidOrdersCheckTimeout * 1000);

                // Writes the names and ids of the terminal's card and cash payment types to the
                // log. PayDelivery parses payment type ids of this form from the settings.
                LogPaymentTypes();
                // Fetches the full LifePOS nomenclature once, for product lookups in SendDelivery.
                _globalNomenclatureItems = ApiClient.Instance.GetNomenclature();
                // A missing authorization file means registration has not been done yet, so an
                // error is shown instead of the started notice.
                if (!File.Exists(_dataPath))
                    PluginContext.Operations.AddErrorMessage("Плагин LifePOS запущен, но не настроен, пожалуйста, произведите настройку через меню дополнения!", "LifePOS");
                else
                    PluginContext.Operations.AddNotificationMessage("Плагин LifePOS запущен!", "LifePOS");
            }
            catch (Exception ex)
            {
                // Any failure while subscribing, starting the timer or loading nomenclature is
                // logged, and the plugin is shut down instead of running half-initialized.
                PluginContext.Log.Error(ex.Message + Environment.NewLine + ex.StackTrace);
                PluginContext.Shutdown();
            }
        }

        /// <summary>
        /// Merges positions that share a Guid into one, because the sale body carries one line per
        /// product. Descriptive fields come from the group's first item. Quantities and totals (in
        /// kopecks) are summed, and the unit price is re-derived from them. Example: items with
        /// quantity 1 and total 15000 plus quantity 2 and total 30000 give quantity 3, total 45000
        /// and price 45000 / 3 = 15000.
        /// </summary>
        private List<PositionItem> CheckAndUniteRepeatingPositions(List<PositionItem> positionItems)
        {
            var resultList = new List<PositionItem>();
            foreach (var positionGroup in positionItems.GroupBy(p => p.Guid))
            {
                var position = new PositionItem
                {
                    Category = positionGroup.First().Category,
                    Guid = positionGroup.First().Guid,
                    MadeIn = positionGroup.First().MadeIn,
                    Name = positionGroup.First().Name,
                    SettlementSubject = positionGroup.First().SettlementSubject,
                    Tax = positionGroup.First().Tax,
                    Uom = positionGroup.First().Uom
                };
                double quantity = 0;
                // Declared as int, because the TotalSum values being summed are whole kopecks.
                var totalItemSum = 0;
                foreach (var singleInstance in positionGroup)
                {
                    quantity += singleInstance.Quantity;
                    totalItemSum += singleInstance.TotalSum.Value;
                }

                position.Quantity = quantity;
                // The int total is divided by the double quantity, and Convert.ToInt32 rounds the
                // result to the nearest integer.
                position.SalePrice = new DefaultPrice { Currency = "RUB", Value = Convert.ToInt32(totalItemSum / quantity) };
                position.TotalSum = new TotalSum { Currency = "RUB", Value = totalItemSum };
                resultList.Add(position);
            }

            return resultList;
        }

        private void SendDelivery(IDeliveryOrder deliveryOrder)
        {
            try
            {
                // An order already paid through LifePOS is not sent again, even if it changes back
                // to OnWay.
                if (_paidDeliveryOrdersCache.Contains(deliveryOrder.Number.ToString()))
                    return;
                // When the order was already sent, only a courier change matters. The cached value
                // is the courier id used for the existing sale.
                if (_sentDeliveryOrdersCache.TryGetById(deliveryOrder.Id.ToString(), out var sentCourierId))
                {
                    // Same courier as before: nothing to update.
                    if (deliveryOrder.Courier.Id.ToString() == sentCourierId)
                        return;
                    var newCourier = GetOrCreateDeliveryCourier(deliveryOrder.Courier);
                    // The new courier could not be found or created in LifePOS, so the existing
                    // sale is deleted and the cache entry dropped. The next OnWay change then
                    // sends the order again from scratch.
                    if (newCourier == null)
                    {
                        var isSaleDeleted = ApiClient.Instance.DeleteSale(deliveryOrder.Id.ToString()).Result;
                        if (isSaleDeleted)
                            PluginContext.Operations.AddNotificationMessage("Заказ был удален из системы LifePOS, так как не удалось получить или создать курьера. Обратитесь в службу технической поддержки, если уверены в правильности введенных данных курьера!", "LifePOS");
                        _sentDeliveryOrdersCache.Delete(deliveryOrder.Id.ToString());
                        return;
                    }

                    // A single JSON Patch replace operation that points the sale's opened_by guid
                    // at the new courier's employee guid.
                    var patchRequestBody = new List<PatchRequestDto>
                        {
                            new()
                            {
                                Op = "replace",
                                Path = "/opened_by/guid",
                                Value = newCourier.Guid
                            }
                        };
                    var isCourierChanged = ApiClient.Instance.ChangeSaleCourier(deliveryOrder.Id.ToString(), patchRequestBody)
                        .Result;
                    if (isCourierChanged)
                    {
                        PluginContext.Operations.AddNotificationMessage("Курьер был успешно изменен в системе LifePOS!", "LifePOS");
                        // The cache is updated only when the patch succeeds, so a failed change is
                        // retried on the next OnWay notification.
                        _sentDeliveryOrdersCache.AddOrUpdate(deliveryOrder.Id.ToString(), deliveryOrder.Courier.Id.ToString());
                    }

                    return;
                }

                // Catches sales that exist in LifePOS but are missing from the sent cache, for
                // example after OnCafeSessionClose cleared it, so they are not posted twice.
                var allSales = ApiClient.Instance.GetAllSales();
                PluginContext.Log.Info($"Current delivery guid: {deliveryOrder.Id}, number:{deliveryOrder.Number}");
                if (allSales != null && allSales.Any(i => i.Guid == deliveryOrder.Id.ToString())) return;
                var orderPositions = new List<PositionItem>();
                // Deleted lines are skipped, and only product lines are sent. Other item kinds
                // fail the cast below and are skipped.
                foreach (var orderItem in deliveryOrder.Items.Where(i => !i.Deleted))
                {
                    var item = orderItem as IOrderProductItem; // Если это блюдо
                    if (item == null) continue;
                    NomenclatureItem nomenclatureItem;
                    // Lookup order for the product: the nomenclature loaded at startup, then a
                    // fresh download, and as a last resort the product is created in LifePOS
                    // through the helper.
                    if (_globalNomenclatureItems != null && _globalNomenclatureItems.Any(i => i.Guid == item.Product.Id.ToString()))
                    {
                        nomenclatureItem = _globalNomenclatureItems.First(i => i.Guid == item.Product.Id.ToString());
                    }
                    else
                    {
                        var allNomenclatureItems = ApiClient.Instance.GetNomenclature();
                        if (allNomenclatureItems != null && allNomenclatureItems.Any(i => i.Guid == item.Product.Id.ToString()))
                            nomenclatureItem = allNomenclatureItems.First(i => i.Guid == item.Product.Id.ToString());
                        else
                            nomenclatureItem = IikoObjectHelper.ConvertAndSendProductInApi(item.Product);
                    }

                    // Money is sent in kopecks (×100). SalePrice is the per-unit price including
                    // modifier cost from the helper. TotalSum is the line result plus its assigned
                    // modifiers' results. Example: ResultSum 300, modifiers 50, Amount 2 gives
                    // SalePrice (300 + 50) / 2 × 100 = 17500 (if the helper returns 50) and
                    // TotalSum 35000.
                    var requestPosition = new PositionItem
                    {
                        Category = nomenclatureItem?.Category,
                        Guid = nomenclatureItem.Guid,
                        MadeIn = nomenclatureItem.MadeIn,
                        Name = item.Product.Name,
                        Quantity = (double)item.Amount,
                        SalePrice = new DefaultPrice
                        {
                            Currency = "RUB",
                            Value = Convert.ToInt32((item.ResultSum +
                                                        IikoObjectHelper.GetModifiersCost(item)) /
                                                    item.Amount *
                                                    100)
                        },
                        SettlementSubject = nomenclatureItem.SettlementSubject,
                        Tax = IikoObjectHelper.GetProductTax(item.Product),
                        TotalSum = new TotalSum
                        {
                            Currency = "RUB",
                            Value = Convert.ToInt32((item.ResultSum +
                                                     item.AssignedModifiers.Sum(s => s.ResultSum)) * 100)
                        },
                        Uom = nomenclatureItem.Uom
                    };

                    orderPositions.Add(requestPosition);
                }

                // Merges repeated products into single lines before prepayments are spread over
                // them below.
                var checkedPositions = CheckAndUniteRepeatingPositions(orderPositions);

                var courier = GetOrCreateDeliveryCourier(deliveryOrder.Courier);
                var outletGuid = GetOrCreateOutletItem().Guid;
                // Payments already present on the iiko order count as prepaid. Only the remainder
                // is sent as the sale total.
                var totalPaidSum = deliveryOrder.Payments.Sum(p => p.Sum);
                PluginContext.Log.Info($"Current payments sum is {totalPaidSum}");
                // Example: ResultSum 1000 with 400 already paid leaves 600, sent as 60000 kopecks.
                // A remainder of zero or less means nothing is left to collect, so no sale is
                // created.
                var resultSum = deliveryOrder.ResultSum - totalPaidSum;
                if (resultSum <= 0)
                {
                    PluginContext.Log.Warn($"Return from {nameof(SendDelivery)}, because sum to be paid equals {resultSum}!");
                    return;
                }

                var requestBody = new SalesItemDTO
                {
                    Comment = string.IsNullOrEmpty(deliveryOrder.Comment) ? string.Empty : deliveryOrder.Comment,
                    OpenedAt = DateTime.Now.AddHours(-3).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    Guid = deliveryOrder.Id.ToString(),
                    Number = deliveryOrder.Number.ToString(),
                    OpenedBy = new OpenedBy { Guid = courier.Guid },
                    Outlet = new Outlet { Guid = outletGuid },
                    Status = "Opened",
                    TotalSum = new TotalSum { Currency = "RUB", Value = Convert.ToInt32(resultSum * 100) },
                    Positions = checkedPositions,
                    Meta = "iiko"
                };

                // Spreads the prepaid amount over the positions in order, so the position totals
                // add up to the reduced sale total. Example: 400 prepaid = 40000 against positions
                // of 30000 and 35000. The first position drops to 0, leaving 10000 to apply. The
                // second becomes 25000, with its unit price recomputed as 25000 / quantity.
                if (totalPaidSum > 0)
                {
                    totalPaidSum *= 100;
                    foreach (var position in requestBody.Positions)
                    {
                        if (totalPaidSum <= 0)
                        {
                            break;
                        }

                        // A negative result means the position is fully covered and the rest
                        // carries over to the next one. A zero or positive result ends the
                        // distribution.
                        var moneyLeft = position.TotalSum.Value - totalPaidSum;
                        if (moneyLeft < 0)
                        {
                            position.TotalSum.Value = 0;
                            position.SalePrice.Value = 0;
                            totalPaidSum = moneyLeft * -1;
                        }
                        else
                        {
                            position.TotalSum.Value = Convert.ToInt32(moneyLeft);
                            position.SalePrice.Value = Convert.ToInt32(position.TotalSum.Value / position.Quantity);
                            totalPaidSum = 0;
                        }
                    }
                }

                // Blocks on the async call. A returned guid that parses as a Guid is treated as
                // success.
                var guid = ApiClient.Instance.AddSales(requestBody).Result.Guid;
                if (Guid.TryParse(guid, out _))
                {
                    PluginContext.Operations.AddNotificationMessage(
                        $"Доставка номер {deliveryOrder.Number} успешно отправлена в LifePOS", "LifePOS");
                    // Keys the cache by the guid LifePOS returned. Later lookups here and in
                    // OnDeliveryOrderCloseOrDelete use the order id, so this relies on the
                    // returned guid matching the order id sent in requestBody.Guid.
                    _sentDeliveryOrdersCache.AddOrUpdate(guid, deliveryOrder.Courier.Id.ToString());
                    PluginContext.Log.Info($"Order: {guid} was added in cache");
                }
                else
                {
                    PluginContext.Operations.AddErrorMessage(
                        $"Не удалось отправить доставку {deliveryOrder.Number} в систему LifePOS, пожалуйста обратитесь в службу технической поддержки!",
                        "LifePOS");
                }
            }
            catch (Exception e)
            {
                // Any exception while building or sending the sale ends up here. It is logged, and
                // the cashier sees a generic error.
                PluginContext.Log.Error("Error creating delivery SendDelivery!" + e.Message + Environment.NewLine +
                                        e.StackTrace);
                PluginContext.Operations.AddErrorMessage(
                    "Ошибка при отправке заказа в LifePOS, пожалуйста обратитесь в службу технической поддержки!",
                    "LifePOS");
            }
        }

        /// <summary>
        /// Resolves the iiko courier to a LifePOS employee with the same guid as the courier's id.
        /// If none exists, it validates the phone number and creates the employee and then the
        /// courier's workplace. Returns null when validation fails or AddEmploee returns null, and
        /// SendDelivery reacts to that null.
        /// </summary>
        private EmploeesItem GetOrCreateDeliveryCourier(IUser deliveryCourier)
        {
            var emploees = ApiClient.Instance.GetEmployees();
            PluginContext.Log.Info("Get current courier from iiko " + deliveryCourier.Name);
            // The employee list is fetched on every call, so a courier created in LifePOS since
            // the last send is found here.
            if (emploees.Any(e => e.Guid == deliveryCourier.Id.ToString()))
                return emploees.First(e => e.Guid == deliveryCourier.Id.ToString());
            PluginContext.Log.Info("Check valid courier phone number!");
            // A courier whose phone fails the helper's check is not created. A seven-second error
            // popup tells the cashier why the order cannot be sent.
            if (!IikoObjectHelper.CheckValidCourierPhoneNumber(deliveryCourier.CellPhone))
            {
                PluginContext.Operations.AddErrorMessage(
                    "Номер телефона курьера " + deliveryCourier.Name + " " + deliveryCourier.CellPhone +
                    " не прошел валидацию!Отправка заказа в LifePOS невозможна!", "LifePOS", TimeSpan.FromSeconds(7));
                PluginContext.Log.Error("Номер телефона курьера " + deliveryCourier.Name + " " +
                                        deliveryCourier.CellPhone +
                                        " не прошел валидацию!");
                return null;
            }

            PluginContext.Log.Info("Courier phone number valid, try to create new courier in LifePos!");
            var courier = ApiClient.Instance.AddEmploee(deliveryCourier).Result;

            if (courier != null)
            {
                // Its return value is ignored. Failures inside it are logged there and do not undo
                // the employee creation.
                GetOrCreateWorkplaseItem(deliveryCourier);
                PluginContext.Log.Info("Create courier in LifePos sucssesfull " + courier.Name + " " + courier.Phone +
                                       "!");
            }

            return courier;
        }

        /// <summary>
        /// Runs on the timer thread under _paidOrdersCheckLock. It iterates over an array snapshot
        /// because PayDelivery deletes entries from the cache during the loop.
        /// </summary>
        private void CheckOrderForPaid()
        {
            if (_sentDeliveryOrdersCache.KeyValuePair.ToArray().Length < 1) return;
            foreach (var order in _sentDeliveryOrdersCache.KeyValuePair.ToArray())
            {
                PluginContext.Log.Info("Get payment status for order guid: " + order.Key + "  number: " +
                                       order.Value);
                // Blocks for each sale's status. Paid is settled with the fiscal payment types and
                // Closed with the non-fiscal ones. Any other status leaves the entry for the next
                // tick.
                var orderSaleStatus = ApiClient.Instance.GetSaleStatus(order.Key).Result;
                switch (orderSaleStatus)
                {
                    case "Paid":
                        PayDelivery(order.Key, false);
                        break;
                    case "Closed":
                        PayDelivery(order.Key, true);
                        break;
                    default:
                        PluginContext.Log.Info("Return from CheckOrder method because order sale status " +
                                               orderSaleStatus);
                        break;
                }
            }
        }

        /// <summary>
        /// Mirrors a LifePOS payment into iiko: adds cash and card items for the amounts LifePOS
        /// reports, folds any leftover difference into one of them, sets a comment, and pays the
        /// order. On success the order moves from the sent cache into the paid cache. isClosed
        /// selects the non-fiscal payment types instead of the fiscal ones.
        /// </summary>
        private void PayDelivery(string orderGuid, bool isClosed)
        {
            const int salePriceMultiplyer = 100;
            // These lookups and the order fetch sit outside the try. An unparsable id in the
            // settings throws into the timer callback's catch, which ends the rest of that check
            // run.
            var fiscalCardPaymentFromIiko =
                PluginContext.Operations.GetPaymentTypeById(Guid.Parse(Settings.Default.FiscalCardPaymentTypeId));
            var nonFiscalCardPaymentFromIiko =
                PluginContext.Operations.GetPaymentTypeById(Guid.Parse(Settings.Default.NonFiscalCardPaymentTypeId));
            var fiscalCashPaymentFromIiko =
                PluginContext.Operations.GetPaymentTypeById(Guid.Parse(Settings.Default.FiscalCashPaymentTypeId));
            var nonFiscalCashPaymentFromIiko =
                PluginContext.Operations.GetPaymentTypeById(Guid.Parse(Settings.Default.NonFiscalCashPaymentTypeId));

            var deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(Guid.Parse(orderGuid));
            try
            {
                // An order already closed or cancelled in iiko is not paid again, and its cache
                // entries are left unchanged here.
                if (deliveryOrder.DeliveryStatus != DeliveryStatus.Closed &&
                    deliveryOrder.DeliveryStatus != DeliveryStatus.Cancelled)
                {
                    var salePayments = ApiClient.Instance.GetSalePaymentItems(orderGuid).Result;
                    // LifePOS amounts are in kopecks and divided by 100 here, so 150000 becomes
                    // 1500. A missing card or cash part stays null and is not added below.
                    var cardSum = salePayments.SumByCard?.Value / salePriceMultiplyer;
                    var cashSum = salePayments.SumByCash?.Value / salePriceMultiplyer;
                    // One PIN-based credential, taken from the settings, authorizes both submits
                    // and the final PayOrder.
                    var authorizationCredential = PluginContext.Operations.AuthenticateByPin(Settings.Default.UserPin);
                    var editSession = PluginContext.Operations.CreateEditSession();
                    if (!isClosed)
                    {
                        if (cashSum is > 0)
                        {
                            PluginContext.Log.Info(
                                $"Added fiscal cash payment {fiscalCashPaymentFromIiko.Name} sum {cashSum.Value}!");
                            editSession.AddPaymentItem(cashSum.Value, default, fiscalCashPaymentFromIiko,
                                deliveryOrder);
                        }

                        if (cardSum is > 0)
                        {
                            PluginContext.Log.Info(
                                $"Added fiscal card payment {fiscalCardPaymentFromIiko.Name} sum {cardSum.Value}!");
                            editSession.AddPaymentItem(cardSum.Value, default, fiscalCardPaymentFromIiko,
                                deliveryOrder);
                        }

                        // The payment items are committed first. The order is then re-read so the
                        // remainder is computed from its actual state after the edit.
                        PluginContext.Operations.SubmitChanges(authorizationCredential, editSession);

                        var updatedOrder =
                            PluginContext.Operations.GetDeliveryOrderById(deliveryOrder.Id);
                        var updatedEditSession = PluginContext.Operations.CreateEditSession();
                        var currentDeliverySum = updatedOrder.ResultSum;
                        PluginContext.Log.Info($"currentDeliverySum {currentDeliverySum}!");
                        var totalSumFromApi = Convert.ToDecimal(salePayments.TotalSum.Value) / salePriceMultiplyer;
                        PluginContext.Log.Info($"totalSumFromApi {totalSumFromApi}!");
                        // The order's total minus all its payments, including any prepayments that
                        // existed before the sale was sent. A nonzero value, positive or negative,
                        // is added to one payment item.
                        var sumToBePaid = currentDeliverySum - updatedOrder.Payments.Sum(p => p.Sum);
                        if (sumToBePaid != 0)
                        {
                            PluginContext.Log.Info($"sumToBePaid {sumToBePaid}!");
                            // Example: cash 600, card 390 and a result sum of 1000 leave 10. With
                            // PayExtraInCash the cash item becomes 610; otherwise the card item
                            // becomes 400. When only one kind was paid, that kind absorbs the
                            // difference.
                            if (cardSum > 0 && cashSum > 0)
                            {
                                if (Settings.Default.PayExtraInCash && cashSum.Value > 0)
                                {
                                    updatedEditSession.ChangePaymentItemSum(cashSum.Value + sumToBePaid, default, default,
                                        updatedOrder.Payments.First(p => p.Type.Id == fiscalCashPaymentFromIiko.Id), updatedOrder);
                                }
                                else
                                {
                                    updatedEditSession.ChangePaymentItemSum(cardSum.Value + sumToBePaid, default, default,
                                        updatedOrder.Payments.First(p => p.Type.Id == fiscalCardPaymentFromIiko.Id), updatedOrder);
                                }
                            }
                            else if (cashSum > 0)
                            {
                                updatedEditSession.ChangePaymentItemSum(cashSum.Value + sumToBePaid, default, default,
                                    updatedOrder.Payments.FirstOrDefault(p => p.Type.Id == fiscalCashPaymentFromIiko.Id), updatedOrder);
                            }
                            else
                            {
                                updatedEditSession.ChangePaymentItemSum(cardSum.Value + sumToBePaid, default, default,
                                    updatedOrder.Payments.First(p => p.Type.Id == fiscalCardPaymentFromIiko.Id), updatedOrder);
                            }
                        }

                        // Marks the order with a comment before paying it. This comment is set
                        // only in the fiscal branch.
                        updatedEditSession.ChangeDeliveryComment("Заказ оплачен без фискального чека!", updatedOrder);
                        PluginContext.Operations.SubmitChanges(authorizationCredential, updatedEditSession);
                        // Pays the order only after both edit sessions have been submitted, so the
                        // payment items match the result sum.
                        PluginContext.Operations.PayOrder(authorizationCredential, updatedOrder);
                    }
                    else
                    {
                        // Same sequence as above, but using the non-fiscal cash and card payment
                        // types and without changing the comment.
                        if (cashSum is > 0)
                        {
                            PluginContext.Log.Info(
                                $"Added non fiscal cash payment {nonFiscalCashPaymentFromIiko.Name} sum {cashSum.Value}!");
                            editSession.AddPaymentItem(cashSum.Value, default, nonFiscalCashPaymentFromIiko,
                                deliveryOrder);
                        }

                        if (cardSum is > 0)
                        {
                            PluginContext.Log.Info(
                                $"Added non fiscal card payment {nonFiscalCardPaymentFromIiko.Name} sum {cardSum.Value}!");
                            editSession.AddPaymentItem(cardSum.Value, default, nonFiscalCardPaymentFromIiko,
                                deliveryOrder);
                        }

                        PluginContext.Operations.SubmitChanges(authorizationCredential, editSession);

                        var updatedOrder =
                            PluginContext.Operations.GetDeliveryOrderById(deliveryOrder.Id);
                        var updatedEditSession = PluginContext.Operations.CreateEditSession();
                        var currentDeliverySum = updatedOrder.ResultSum;
                        PluginContext.Log.Info($"currentDeliverySum {currentDeliverySum}!");
                        var totalSumFromApi = Convert.ToDecimal(salePayments.TotalSum.Value) / salePriceMultiplyer;
                        PluginContext.Log.Info($"totalSumFromApi {totalSumFromApi}!");
                        var sumToBePaid = currentDeliverySum - updatedOrder.Payments.Sum(p => p.Sum);
                        if (sumToBePaid != 0)
                        {
                            PluginContext.Log.Info($"sumToBePaid {sumToBePaid}!");
                            if (cardSum > 0 && cashSum > 0)
                            {
                                if (Settings.Default.PayExtraInCash && cashSum.Value > 0)
                                {
                                    updatedEditSession.ChangePaymentItemSum(cashSum.Value + sumToBePaid, default, default,
                                        updatedOrder.Payments.First(p => p.Type.Id == nonFiscalCashPaymentFromIiko.Id), updatedOrder);
                                }
                                else
                                {
                                    updatedEditSession.ChangePaymentItemSum(cardSum.Value + sumToBePaid, default, default,
                                        updatedOrder.Payments.First(p => p.Type.Id == nonFiscalCardPaymentFromIiko.Id), updatedOrder);
                                }
                            }
                            else if (cashSum > 0)
                            {
                                updatedEditSession.ChangePaymentItemSum(cashSum.Value + sumToBePaid, default, default,
                                    updatedOrder.Payments.FirstOrDefault(p => p.Type.Id == nonFiscalCashPaymentFromIiko.Id), updatedOrder);
                            }
                            else
                            {
                                updatedEditSession.ChangePaymentItemSum(cardSum.Value + sumToBePaid, default, default,
                                    updatedOrder.Payments.First(p => p.Type.Id == nonFiscalCardPaymentFromIiko.Id), updatedOrder);
                            }
                        }

                        PluginContext.Operations.SubmitChanges(authorizationCredential, updatedEditSession);
                        PluginContext.Operations.PayOrder(authorizationCredential, updatedOrder);
                    }

                    PluginContext.Operations.AddNotificationMessage(
                        $"Доставка номер {deliveryOrder.Number} оплачена в LifePOS", "LifePOS");
                    PluginContext.Log.Info($"Delivery {deliveryOrder.Id} with number {deliveryOrder.Number} was paid!");
                    // The sent cache entry is dropped so the timer stops polling this sale. The
                    // LifePOS payment split is stored under the order number so that
                    // RefundDelivery can reverse it later.
                    _sentDeliveryOrdersCache.Delete(orderGuid);
                    _paidDeliveryOrdersCache.AddOrUpdate(
                        deliveryOrder.Number.ToString(),
                        new DeliveryPaymentsCache(orderGuid, JsonConvert.SerializeObject(salePayments)));
                    PluginContext.Log.Info(
                        $"Order {deliveryOrder.Id} with number {deliveryOrder.Number} was added in PaidDeliveryOrder cache!");
                    PluginContext.Log.Info(
                        $"Order {deliveryOrder.Id} with number {deliveryOrder.Number} was removed from SentDeliveryOrder cache!");
                }
            }
            catch (EntityAlreadyInUseException d)
            {
                PluginContext.Log.Error(
                    $"Failed to pay for delivery {deliveryOrder.Id} with number {deliveryOrder.Number}, try to exit from delivery order screen!" +
                    d.Message);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(
                    $"Failed to pay for delivery {deliveryOrder.Id} with number {deliveryOrder.Number}!" + e.Message);
            }
        }

        /// <summary>
        /// Looks up a LifePOS workplace whose guid is the courier's id, or creates a Mobile
        /// workplace named after the courier with the id in brackets. After creating it, it
        /// requests an activation code sent by SMS for the outlet. Returns null if anything throws.
        /// </summary>
        private WorkplaceItem GetOrCreateWorkplaseItem(IUser currentCourier)
        {
            try
            {
                var workplaces = ApiClient.Instance.GetWorkplaces();
                if (workplaces.Any(i => i.Guid == currentCourier.Id.ToString()))
                    return workplaces.First(i => i.Guid == currentCourier.Id.ToString());

                var requestBody = new WorkplaceItem
                {
                    Guid = currentCourier.Id.ToString(),
                    Name = currentCourier.Name + $"({currentCourier.Id})",
                    WorkplaceType = "Mobile"
                };

                var workplace = ApiClient.Instance.AddWorkplace(requestBody).Result;

                if (workplace != null)
                {
                    // The activation request needs the outlet, so GetOrCreateOutletItem may create
                    // the outlet here as well.
                    var codeRequestBody = new ActivationCodeDTO
                    {
                        Employee = new Emploee { Guid = workplace.Guid },
                        Outlet = new Outlet { Guid = GetOrCreateOutletItem().Guid },
                        SendSms = true
                    };
                    // Blocks until the request completes and discards the result. Only an
                    // exception would stop the workplace from being returned.
                    _ = ApiClient.Instance.SendActivationCodeForWorkplace(codeRequestBody, workplace.Guid).Result;
                }

                PluginContext.Log.Info("Get current workplace item " + workplace?.Name);
                return workplace;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Can't get or create workplace item!" + Environment.NewLine + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Treats the host terminals group as the LifePOS outlet, with the same guid. If the outlet
        /// is missing, it is created with the restaurant's address and the legal entity id from the
        /// settings. Returns null after logging if any call throws.
        /// </summary>
        [CanBeNull]
        private static OutletItem GetOrCreateOutletItem()
        {
            try
            {
                var outlets = ApiClient.Instance.GetOutlets();
                var currentOutlet = PluginContext.Operations.GetHostTerminalsGroup();
                var restaurantAddress = PluginContext.Operations.GetHostRestaurant().Address;
                if (outlets.Any(i => i.Guid == currentOutlet.Id.ToString()))
                    return outlets.First(i => i.Guid == currentOutlet.Id.ToString());

                var requestBody = new OutletItem
                {
                    Name = currentOutlet.Name,
                    Guid = currentOutlet.Id.ToString(),
                    LegalEntity = new LegalEntity { Guid = Settings.Default.LegalEntityId },
                    Address = restaurantAddress
                };

                return ApiClient.Instance.AddOutlet(requestBody).Result;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Can't get outlet item id!" + Environment.NewLine + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Logs card-kind and cash-kind payment types separately, each followed by a line of 60
        /// asterisks.
        /// </summary>
        private void LogPaymentTypes()
        {
            var cardPaymentTypes =
                PluginContext.Operations.GetPaymentTypes().Where(p => p.Kind == PaymentTypeKind.Card);
            PluginContext.Log.Info("Get card type payment types:");
            foreach (var paymentType in cardPaymentTypes)
            {
                PluginContext.Log.Info(paymentType.Name + " -----> " + paymentType.Id + "\n" + new string('*', 60));
            }

            var cashPaymentTypes =
                PluginContext.Operations.GetPaymentTypes().Where(p => p.Kind == PaymentTypeKind.Cash);
            PluginContext.Log.Info("Get cash type payment types:");
            foreach (var paymentType in cashPaymentTypes)
            {
                PluginContext.Log.Info(paymentType.Name + " -----> " + paymentType.Id + "\n" + new string('*', 60));
            }
        }

        /// <summary>
        /// Opens the registration window on the UI dispatcher as a modal, topmost window with no
        /// owner. needUpdateSettings is passed through to the window.
        /// </summary>
        private void Registration((IViewManager, IReceiptPrinter) obj, bool needUpdateSettings)
        {
            UiDispatcher.DispatcherCallback(() =>
            {
                Dialog = new RegistrationWPF(obj, needUpdateSettings)
                {
                    AllowsTransparency = true
                };
                Dialog.Owner = null;
                Dialog.Topmost = true;
                Dialog.ShowDialog();
            });
        }

        /// <summary>
        /// Runs from the plugins-menu button. When authorization data already exists, the user is
        /// asked first, and only choice 0 ("Да") re-opens registration in update mode. Without the
        /// file, registration opens directly.
        /// </summary>
        private void ChangeSettings((IViewManager, IReceiptPrinter) obj)
        {
            try
            {
                if (File.Exists(_dataPath))
                {
                    using (var readStream = new StreamReader(_dataPath))
                    {
                        var autorizationInfo =
                            JsonConvert.DeserializeObject<AutorizationDataDTO>(readStream.ReadToEnd());
                    }

                    var answer = obj.Item1.ShowChooserPopup("LifePOS Уже содержит настройки, обновить данные?", new[] { "Да", "Нет" });
                    switch (answer)
                    {
                        case 0:
                            Registration(obj, true);
                            break;
                        default:
                            break;
                    }

                    return;
                }

                Registration(obj, false);
            }
            catch (Exception ex)
            {
                // Logs the full exception text, including the stack trace, rather than just the
                // message.
                PluginContext.Log.Error(string.Format("{0}", ex));
            }
        }

        /// <summary>
        /// Returns the saved authorization data. If the file is missing or cannot be read or
        /// parsed, the error is logged and an empty DTO is returned instead.
        /// </summary>
        public static AutorizationDataDTO ReadAutorizationInfo()
        {
            var autorizationInfo = new AutorizationDataDTO();
            try
            {
                using (var readStream = new StreamReader(_dataPath))
                {
                    autorizationInfo =
                        JsonConvert.DeserializeObject<AutorizationDataDTO>(readStream.ReadToEnd());
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message);
            }

            return autorizationInfo;
        }

        /// <summary>
        /// Refunds only orders found in the paid cache by order number. The stored LifePOS payment
        /// split is deserialized, negative or missing parts become 0, and the total is their sum.
        /// Example: cash 40000 and card 60000 give a refund total of 100000 kopecks. The refund is
        /// posted against the stored sale id.
        /// </summary>
        private void RefundDelivery(IDeliveryOrder deliveryOrder)
        {
            PluginContext.Log.Info("In RefundDelivery method");
            try
            {
                var deliveryOrderNumber = deliveryOrder.Number.ToString();
                if (_paidDeliveryOrdersCache.TryGetById(deliveryOrderNumber, out var deliveryPaymentsCache))
                {
                    var sumByCash =
                        JsonConvert.DeserializeObject<SaleItem>(deliveryPaymentsCache.DeliveryPayments)?.SumByCash
                        ?.Value ?? 0;
                    var sumByCard =
                        JsonConvert.DeserializeObject<SaleItem>(deliveryPaymentsCache.DeliveryPayments)?.SumByCard
                        ?.Value ?? 0;
                    PluginContext.Log.Info($"Cash sum for refund {sumByCash}");
                    PluginContext.Log.Info($"Card sum for refund {sumByCard}");
                    var requestBody = new RefundSaleItemDTO
                    {
                        Guid = deliveryOrder.Id.ToString(),
                        ProcessedAt = DateTime.Now.AddHours(-3).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        SumByCard = new SumByCard { Currency = "RUB", Value = sumByCard <= 0 ? 0 : sumByCard },
                        SumByCash = new SumByCash
                            { Currency = "RUB", Value = sumByCash <= 0 ? 0 : sumByCash },
                        TotalSum = new TotalSum
                        {
                            Currency = "RUB", Value = Convert.ToInt32(sumByCard + sumByCash)
                        }
                    };
                    PluginContext.Log.Info(JsonConvert.SerializeObject(requestBody));
                    // Blocks on the refund request. A non-null result counts as success.
                    var refundedPayment = ApiClient.Instance.RefundSales(requestBody, deliveryPaymentsCache.DeliveryId).Result;
                    if (refundedPayment != null)
                    {
                        // Removing the entry on success means a later return to New status does
                        // not refund again. On failure the entry stays, so a later New status
                        // retries.
                        _paidDeliveryOrdersCache.Delete(deliveryOrderNumber);
                        PluginContext.Operations.AddNotificationMessage(
                            $"Возврат {refundedPayment.Guid} по доставке {deliveryOrder.Number} был успешно отправлен в LifePOS",
                            "LifePOS");
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info("Get error in RefundDelivery " + ex.Message + "\n" + ex.StackTrace);
            }
        }


        /// <summary>
        /// Entry point for orders that changed back to New status. It logs and delegates to
        /// RefundDelivery, catching anything that escapes.
        /// </summary>
        private void OnDeliveryOrderRefund(IDeliveryOrder deliveryOrder)
        {
            PluginContext.Log.Info(
                $"In OnDeliveryOrderRefund {deliveryOrder.Number} {deliveryOrder.DeliveryStatus}");
            try
            {
                RefundDelivery(deliveryOrder);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info("Get error in OnDeliveryOrderRefund " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Only orders still in the sent cache, meaning sent but not yet paid through LifePOS, are
        /// affected. Their cache entry is removed before the sale is deleted, so the timer stops
        /// polling it even if the deletion fails.
        /// </summary>
        private void OnDeliveryOrderCloseOrDelete(IDeliveryOrder deliveryOrder)
        {
            PluginContext.Log.Info(
                $"In OnDeliveryOrderCloseOrDelete {deliveryOrder.Number} {deliveryOrder.DeliveryStatus}");
            try
            {
                var deliveryOrderGuid = deliveryOrder.Id.ToString();
                if (_sentDeliveryOrdersCache.Contains(deliveryOrderGuid))
                {
                    _sentDeliveryOrdersCache.Delete(deliveryOrderGuid);
                    PluginContext.Log.Info(
                        $"Delivery order {deliveryOrderGuid} {deliveryOrder.Number} was removed from SentDeliveryOrder cache, because his status is {deliveryOrder.DeliveryStatus}");
                    var isDeletedOrder = ApiClient.Instance.DeleteSale(deliveryOrderGuid).Result;
                    if (isDeletedOrder)
                    {
                        PluginContext.Log.Info(
                            $"Delivery order {deliveryOrderGuid} {deliveryOrder.Number} was removed in LifePos, because his status is {deliveryOrder.DeliveryStatus}");
                        PluginContext.Operations.AddNotificationMessage("Доставка была удалена в системе LifePos, так она закрыта в iiko front без оплаты в LifePos", "LifePOS");
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info("Get error in OnDeliveryOrderCloseOrDelete " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Forgets every sent-but-unpaid order at session close, so the timer no longer polls those
        /// sales. SendDelivery falls back to the GetAllSales check to avoid posting them twice.
        /// </summary>
        private void OnCafeSessionClose((IReceiptPrinter, IViewManager) obj)
        {
            _sentDeliveryOrdersCache.Clear();
        }

        /// <summary>
        /// Logs unobserved task exceptions and attaches the restaurant and terminals group details
        /// to the exception's Data.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            PluginContext.Log.Error("Unobserver exception in task scheduler", e.Exception);
            e.Exception.Data.Add("CompanyName", PluginContext.Operations.GetHostRestaurant().CompanyName);
            e.Exception.Data.Add("TerminalsGroupName", PluginContext.Operations.GetHostTerminalsGroup().Name);
            e.Exception.Data.Add("TerminalsGroupID", PluginContext.Operations.GetHostTerminalsGroup().Id);
            e.Exception.Data.Add("ExceptionType", "TaskScheduler_UnobservedTaskException");
        }

        /// <summary>
        /// Logs unhandled app-domain exceptions and attaches the same restaurant and terminals
        /// group details as the task handler.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            PluginContext.Log.Error("Unhandled exception in app domain", (Exception)e.ExceptionObject);
            ((Exception)e.ExceptionObject).Data.Add("CompanyName",
                PluginContext.Operations.GetHostRestaurant().CompanyName);
            ((Exception)e.ExceptionObject).Data.Add("TerminalsGroupName",
                PluginContext.Operations.GetHostTerminalsGroup().Name);
            ((Exception)e.ExceptionObject).Data.Add("TerminalsGroupID",
                PluginContext.Operations.GetHostTerminalsGroup().Id);
            ((Exception)e.ExceptionObject).Data.Add("ExceptionType", "CurrentDomain_UnhandledException");
        }

        /// <summary>
        /// Detaches the global handlers and stops the polling timer before disposing the
        /// notification subscriptions, so no further SendDelivery or payment checks start after
        /// disposal.
        /// </summary>
        public void Dispose()
        {
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
            OrderCheckTimer.StopTimer();
            _subscriptions.Dispose();
        }
    }
}
