/*
 * Pins down the rules under the plugin's jobs: how positions and sums are built, which deliveries
 * are skipped, how couriers and archived LifePOS items are reused, which payment types a paid sale
 * becomes, how a failed check recovers, and how tax percents map. Each test goes through a Shop,
 * as in PluginJobsTests.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Delivery;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Xunit;

namespace Get.Front.LifePosPlugin.Tests;

// The rules and error paths that the plugin's jobs rest on.
[Collection("Plugin")]
public class PluginRulesTests
{
    [Fact]
    public void Sale_UnitesRepeatedProducts_AndTakesOffWhatIsAlreadyPaidPositionByPosition_WhichThePaymentDoesNotAddAgain()
    {
        using var shop = new Shop();
        shop.Start();
        var order = shop.Order(shop.Courier, Shop.Item(shop.Pizza, shop.Cheese), Shop.Item(shop.Cola), Shop.Item(shop.Pizza));
        // The 1000 already paid by card is taken off the positions one by one. This leaves both
        // pizzas at 0 and only the cola's 60 RUB (6000 kopecks) for the courier.
        order.Payments = new[] { new PaymentItem { Type = shop.FiscalCard, Sum = 1000 } };

        shop.Front.SetDeliveryStatus(order, DeliveryStatus.OnWay);

        var sale = shop.Sale(order);
        Assert.Equal(6000, Shop.Kopecks(sale["total_sum"]));
        var positions = sale["positions"].AsArray()
            .Select(p => ((string)p["name"], (double)p["quantity"], Shop.Kopecks(p["total_sum"]), Shop.Kopecks(p["sale_price"])));
        Assert.Equal(new[] { ("Маргарита", 2.0, 0m, 0m), ("Кола", 1.0, 6000m, 6000m) }, positions);

        shop.LifePos.PaySale(order.Id.ToString(), 6000, 0);

        Assert.True(Shop.WaitFor(() => order.IsPaid));
        // Paying those 6000 kopecks adds only "Наличные 60". The card's 1000 stays as it was and
        // is not added a second time.
        Assert.Equal("Карта 1000, Наличные 60", Shop.Payments(order));
    }

    /// <summary>
    /// A non-product item, not deleted: the plugin must skip it and still send the products next to
    /// it.
    /// </summary>
    private class CompoundItem : IOrderItem
    {
        public bool Deleted => false;
    }

    [Fact]
    public void Delivery_WithANonProductItem_IsSentWithItsProducts()
    {
        using var shop = new Shop();
        shop.Start();

        var order = shop.Order(shop.Courier, new CompoundItem(), Shop.Item(shop.Cola));
        shop.Front.SetDeliveryStatus(order, DeliveryStatus.OnWay);

        Assert.Equal("Кола", (string)Assert.Single(shop.Sale(order)["positions"].AsArray())["name"]);
    }

    /// <summary>
    /// An account saved after an unconfigured start is used at the next send, with no restart
    /// needed.
    /// </summary>
    [Fact]
    public void Account_SavedAfterAnUnconfiguredStart_SignsInForTheNextSend()
    {
        using var shop = new Shop(configured: false);
        shop.Start();
        shop.SaveAccount();

        Assert.NotNull(shop.Sale(shop.SendPizzas()));
    }

    [Fact]
    public void Delivery_ThatLifePosHasOrThatIsPaidInTheFront_IsNotSent()
    {
        using var shop = new Shop();
        shop.Start();
        var orders = Enumerable.Range(0, 4).Select(_ => shop.SendPizzas()).ToList();
        var prepaid = shop.Order(shop.Courier, Shop.Item(shop.Cola));
        prepaid.Payments = new[] { new PaymentItem { Type = shop.FiscalCash, Sum = 100 } };
        shop.Front.CloseCafeSession();
        var messages = shop.Front.Messages.Count;

        // Four sales with the stub's page size of 3 put this sale on the second page. With the
        // sent list cleared, the plugin must page through LifePOS to find that the sale is already
        // there. The unchanged message count shows that nothing was sent.
        shop.Front.SetDeliveryStatus(orders[3], DeliveryStatus.OnWay); // its sale is on LifePOS's second page
        // The cash payment of 100 in the front already covers the cola, so this delivery is
        // treated as paid and is not sent.
        shop.Front.SetDeliveryStatus(prepaid, DeliveryStatus.OnWay);

        Assert.Equal(messages, shop.Front.Messages.Count);
        Assert.Equal(4, shop.LifePos.Items("deals/sales").Count);
    }

    /// <summary>
    /// An empty phone, or one the plugin's check rejects, stops the send before any employee or
    /// sale is created in LifePOS. Two messages follow: one about the phone, and a general error.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("12-34")]
    [InlineData("тел. 89001234567")]
    public void Courier_WithAnEmptyOrMalformedPhone_StopsTheSend(string phone)
    {
        using var shop = new Shop();
        shop.Start();
        var courier = new User { Name = "Без Телефона", CellPhone = phone, Code = "19" };

        shop.Front.SetDeliveryStatus(shop.Order(courier, Shop.Item(shop.Cola)), DeliveryStatus.OnWay);

        Assert.Empty(shop.LifePos.Items("deals/sales"));
        Assert.Empty(shop.LifePos.Items("employees"));
        Assert.Contains($"Номер телефона курьера Без Телефона {phone} не прошел валидацию!Отправка заказа в LifePOS невозможна!", shop.Front.Messages);
        Assert.Contains("Ошибка при отправке заказа в LifePOS, пожалуйста обратитесь в службу технической поддержки!", shop.Front.Messages);
    }

    [Fact]
    public void NewCourierWhoCannotBeHad_DeletesTheSentSale()
    {
        using var shop = new Shop();
        shop.Start();
        var order = shop.SendPizzas();

        // A courier with no phone cannot be made an employee in LifePOS. So the sale already sent
        // is deleted instead of being left with the old courier.
        shop.Front.SetCourier(order, new User { Name = "Без Телефона", CellPhone = "", Code = "19" });

        Assert.Null(shop.Sale(order));
        Assert.Contains(shop.Front.Messages, m => m.StartsWith("Заказ был удален из системы LifePOS"));
    }

    /// <summary>
    /// Two sends with the same courier create one employee and one workplace, both keyed by the
    /// courier's id. There is also one activation request, with an SMS, for the courier's outlet.
    /// </summary>
    [Fact]
    public void Courier_IsReused_AndANewOneGetsAWorkplaceAndAnActivationCode()
    {
        using var shop = new Shop();
        shop.Start();

        shop.SendPizzas();
        shop.SendPizzas();

        var employee = Assert.Single(shop.LifePos.Items("employees"));
        Assert.Equal((shop.Courier.Id.ToString(), "+79123456789"), ((string)employee["guid"], (string)employee["phone"]));
        Assert.Equal(shop.Courier.Id.ToString(), (string)Assert.Single(shop.LifePos.Items("workplaces"))["guid"]);
        var activation = Assert.Single(shop.LifePos.ActivationRequests);
        Assert.Equal((shop.Courier.Id.ToString(), true, shop.Front.TerminalsGroup.Id.ToString()),
            ((string)activation["employee"]["guid"], (bool)activation["send_sms"], (string)activation["outlet"]["guid"]));
    }

    [Fact]
    public void ArchivedItems_AreUnarchived_WhenLifePosAnswersDuplicateOrNotUnique()
    {
        using var shop = new Shop();
        shop.Start();
        var first = shop.Sale(shop.SendPizzas())["positions"][0];
        shop.LifePos.Archive("employees", shop.Courier.Id.ToString());
        shop.LifePos.Archive("goods", shop.Pizza.Id.ToString());
        shop.LifePos.Archive("goods-categories", shop.Pizza.Category.Id.ToString());
        // With everything archived, the second send's creations are refused, by guid as Duplicate
        // or, for the unit of measure, by name or symbol as NotUnique. The plugin must unarchive
        // the existing items and reuse their guids, so the uoms list stays at one.
        shop.LifePos.Archive("uoms", (string)first["uom"]["guid"]);

        var sale = shop.Sale(shop.SendPizzas());

        Assert.Equal(shop.Courier.Id.ToString(), (string)sale["opened_by"]["guid"]);
        var position = sale["positions"][0];
        Assert.Equal((shop.Pizza.Id.ToString(), (string)first["category"]["guid"], (string)first["uom"]["guid"]),
            ((string)position["guid"], (string)position["category"]["guid"], (string)position["uom"]["guid"]));
        Assert.Single(shop.LifePos.Items("uoms"));
    }

    /// <summary>
    /// The order totals 960 RUB. The sale status Paid gives the fiscal types, and Closed gives the
    /// non-fiscal "б/ч" ones. With cash 500 and card 400, the missing 60 goes to cash when
    /// PayExtraInCash is set (560 / 400) and to the card when it is not (500 / 460). A zero cash
    /// sum gives no cash payment. With no cash sum at all, the whole 960 ends up on the card.
    /// </summary>
    [Theory]
    [InlineData(false, true, 50000, 40000, "Наличные 560, Карта 400")]
    [InlineData(false, false, 50000, 40000, "Наличные 500, Карта 460")]
    [InlineData(true, true, 50000, 40000, "Наличные б/ч 560, Карта б/ч 400")]
    [InlineData(true, false, 50000, 40000, "Наличные б/ч 500, Карта б/ч 460")]
    [InlineData(true, true, 0, 96000, "Карта б/ч 960")]
    [InlineData(false, true, null, 90000, "Карта 960")] // no cash sum from LifePOS
    public void Payment_TakesFiscalTypesForPaidAndNonFiscalForClosed_AndSettlesTheDifferenceByPayExtraInCash(
        bool closed, bool payExtraInCash, int? cashKopecks, int cardKopecks, string payments)
    {
        using var shop = new Shop();
        // This is set before Start, and the Shop restores the settings when it is disposed.
        Properties.Settings.Default.PayExtraInCash = payExtraInCash;
        shop.Start();
        var order = shop.SendPizzas();

        shop.LifePos.PaySale(order.Id.ToString(), cashKopecks, cardKopecks, closed);

        Assert.True(Shop.WaitFor(() => order.IsPaid));
        Assert.Equal(payments, Shop.Payments(order));
    }

    [Fact]
    public void PaidCheck_ThatFails_IsLogged_AndTheNextCheckPaysOnceTheSettingIsRight()
    {
        using var shop = new Shop();
        // The unknown card type id makes the paid check fail and log an error, even for a cash
        // payment. The checks keep repeating, so fixing the setting lets a later check pay the
        // order.
        Properties.Settings.Default.FiscalCardPaymentTypeId = Guid.NewGuid().ToString(); // a type the front lacks
        shop.Start();
        var order = shop.SendPizzas();

        shop.LifePos.PaySale(order.Id.ToString(), 96000, 0);

        Assert.True(Shop.WaitFor(() => shop.Front.Log.Lines.Any(l => l.StartsWith("ERROR Get error in CheckOrderForPaid"))));
        Assert.False(order.IsPaid);
        Properties.Settings.Default.FiscalCardPaymentTypeId = shop.FiscalCard.Id.ToString();
        Assert.True(Shop.WaitFor(() => order.IsPaid));
    }

    [Fact]
    public void Caches_ComeBackFromTheirFiles_WhenThePluginStartsAgain_AndAStoppedPluginChecksNothing()
    {
        using var shop = new Shop();
        shop.Start();
        var paid = shop.SendPizzas();
        shop.LifePos.PaySale(paid.Id.ToString(), 96000, 0);
        Assert.True(shop.WaitForPaidCheck(paid));
        var sent = shop.SendPizzas();
        // After the stop nothing checks LifePOS, so this payment is not brought in. After the
        // restart, both the sent delivery and the paid one come back from the plugin's files: the
        // first is paid, and the second can then be refunded.
        shop.Stop();
        shop.LifePos.PaySale(sent.Id.ToString(), 96000, 0);
        Assert.False(Shop.WaitFor(() => sent.IsPaid, 3));

        shop.Start();
        shop.Front.SetDeliveryStatus(paid, DeliveryStatus.New);

        Assert.True(Shop.WaitFor(() => sent.IsPaid));
        Assert.Equal(paid.Id.ToString(), (string)Assert.Single(shop.LifePos.Refunds)["sale"]);
    }

    /// <summary>
    /// Only 0, 10 and 20 have their own LifePOS tax. Any other percent, such as 18, and a missing
    /// one both give TaxFree.
    /// </summary>
    [Theory]
    [InlineData(0, "Tax0")]
    [InlineData(10, "Tax10")]
    [InlineData(20, "Tax20")]
    [InlineData(18, "TaxFree")]
    [InlineData(null, "TaxFree")]
    public void ProductTax_MapsTheTaxPercent(int? percent, string tax)
    {
        Assert.Equal(tax, IikoObjectHelper.GetProductTax(new Product { TaxPercent = percent }));
    }
}
