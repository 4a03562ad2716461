using System.IO;
using System.Linq;
using Resto.Front.Api.Data.Delivery;
using Resto.Front.Api.Data.Security;
using Xunit;

namespace Get.Front.LifePosPlugin.Tests;

// One test a job of the plugin, each through LifePosPlugin as iikoFront creates it.
[Collection("Plugin")]
public class PluginJobsTests
{
    /// <summary>
    /// Starting the plugin adds one menu button. Whether saved settings exist decides which start
    /// message is shown. Disposing the plugin takes the button away again.
    /// </summary>
    [Theory]
    [InlineData(true, "Плагин LifePOS запущен!")]
    [InlineData(false, "Плагин LifePOS запущен, но не настроен, пожалуйста, произведите настройку через меню дополнения!")]
    public void Start_AddsTheSettingsButton_AndSaysWhetherItIsConfigured(bool configured, string message)
    {
        using var shop = new Shop(configured);
        shop.Start();

        Assert.Equal(new[] { "LifePOS: Настройка" }, shop.Front.PluginsMenuButtons);
        Assert.Equal(new[] { message }, shop.Front.Messages);

        shop.Plugin.Dispose();
        Assert.Empty(shop.Front.PluginsMenuButtons);
    }

    [Fact]
    public void Settings_WithSavedSettings_AsksToUpdate_AndNoKeepsWhatTheDialogSaved()
    {
        using var shop = new Shop();
        var saved = File.ReadAllText(shop.AutorizationFile);
        shop.Start();
        // The answer 1 is the index of "Нет" in the popup's items [Да | Нет], so the saved account
        // file must stay as it was.
        shop.Front.ViewManager.ChooserAnswer = 1;

        shop.Front.PressPluginsMenuButton("LifePOS: Настройка");

        Assert.Equal(new[] { "LifePOS Уже содержит настройки, обновить данные? [Да | Нет]" }, shop.Front.ViewManager.Popups);
        Assert.Equal(saved, File.ReadAllText(shop.AutorizationFile));
        var read = LifePosPlugin.ReadAutorizationInfo();
        Assert.Equal((Shop.Phone, Shop.Password), (read.Phone, read.Password));
    }

    [Fact]
    public void DeliveryOnItsWay_BecomesALifePosSale()
    {
        using var shop = new Shop();
        shop.Start();

        var order = shop.SendPizzas();

        var sale = shop.Sale(order);
        Assert.Equal(order.Number.ToString(), (string)sale["number"]);
        // The whole order is 96000 kopecks. The two pizzas become a single position with quantity
        // 2, so its sale price is 96000 / 2 = 48000. The extra cheese is folded into that position
        // and is not a position of its own.
        Assert.Equal(96000, Shop.Kopecks(sale["total_sum"]));
        var position = Assert.Single(sale["positions"].AsArray());
        Assert.Equal((shop.Pizza.Id.ToString(), 2.0, 96000m, 48000m, "Tax20"),
            ((string)position["guid"], (double)position["quantity"], Shop.Kopecks(position["total_sum"]), Shop.Kopecks(position["sale_price"]), (string)position["tax"]));
        Assert.Equal(shop.Courier.Id.ToString(), (string)sale["opened_by"]["guid"]);
        Assert.Equal(shop.Front.TerminalsGroup.Id.ToString(), (string)sale["outlet"]["guid"]);
        Assert.Contains($"Доставка номер {order.Number} успешно отправлена в LifePOS", shop.Front.Messages);
    }

    [Fact]
    public void NewCourierOnASentDelivery_PatchesTheSale()
    {
        using var shop = new Shop();
        shop.Start();
        var order = shop.SendPizzas();
        var newCourier = new User { Name = "Пётр Сидоров", CellPhone = "89001234567", Code = "18" };

        // Changing the courier after the send must patch opened_by on the existing sale, not
        // create a new sale.
        shop.Front.SetCourier(order, newCourier);

        Assert.Equal(newCourier.Id.ToString(), (string)shop.Sale(order)["opened_by"]["guid"]);
        Assert.Contains("Курьер был успешно изменен в системе LifePOS!", shop.Front.Messages);
    }

    [Fact]
    public void SalePaidInLifePos_IsPaidInTheFront()
    {
        using var shop = new Shop();
        shop.Start();
        var order = shop.SendPizzas();

        shop.LifePos.PaySale(order.Id.ToString(), 96000, 0);

        Assert.True(Shop.WaitFor(() => order.IsPaid));
        var payment = Assert.Single(order.Payments);
        // 96000 kopecks paid in cash comes back as one front payment of 960 RUB, of the fiscal
        // cash type, because the sale's status is Paid.
        Assert.Equal((shop.FiscalCash, 960m), (payment.Type, payment.Sum));
        Assert.Contains($"Доставка номер {order.Number} оплачена в LifePOS", shop.Front.Messages);
    }

    [Fact]
    public void DeliveryCancelledBeforePayment_DeletesItsSale()
    {
        using var shop = new Shop();
        shop.Start();
        var order = shop.SendPizzas();

        // The delivery was cancelled before any payment in LifePOS, so the plugin deletes the
        // sale, and Sale then finds nothing.
        shop.Front.SetDeliveryStatus(order, DeliveryStatus.Cancelled);

        Assert.Null(shop.Sale(order));
        Assert.Contains("Доставка была удалена в системе LifePos, так она закрыта в iiko front без оплаты в LifePos", shop.Front.Messages);
    }

    [Theory]
    [InlineData(50000, 46000)]
    [InlineData(null, 96000)] // paid by card only: LifePOS gives no cash sum
    public void PaidDeliverySetBackToNew_SendsARefundWithTheCashAndCardSums(int? cashKopecks, int cardKopecks)
    {
        using var shop = new Shop();
        shop.Start();
        var order = shop.SendPizzas();
        // The refund must carry cash and card separately. For example, 50000 + 46000 = 96000. When
        // LifePOS gives no cash sum (null), the refund's cash is 0 and the total is still 96000
        // from the card.
        shop.LifePos.PaySale(order.Id.ToString(), cashKopecks, cardKopecks);
        Assert.True(shop.WaitForPaidCheck(order));

        shop.Front.SetDeliveryStatus(order, DeliveryStatus.New);

        var refund = Assert.Single(shop.LifePos.Refunds);
        Assert.Equal(order.Id.ToString(), (string)refund["sale"]);
        Assert.Equal((cashKopecks ?? 0m, cardKopecks, 96000m), (Shop.Kopecks(refund["sum_by_cash"]), Shop.Kopecks(refund["sum_by_card"]), Shop.Kopecks(refund["total_sum"])));
        Assert.Contains(shop.Front.Messages, m => m.StartsWith("Возврат"));
    }

    [Fact]
    public void CafeSessionClosing_ClearsTheSentDeliveries_SoALaterPaymentIsNotBroughtBack()
    {
        using var shop = new Shop();
        shop.Start();
        var order = shop.SendPizzas();

        // Closing the cafe session clears the plugin's list of sent deliveries, so a payment made
        // afterwards is never brought back into the front, even within 3 seconds.
        shop.Front.CloseCafeSession();
        shop.LifePos.PaySale(order.Id.ToString(), 96000, 0);

        Assert.False(Shop.WaitFor(() => order.IsPaid, 3));
        Assert.Empty(order.Payments);
    }
}
