// The host's part, as iikoFront does it, and no more: starts the LifePOS stand-in and the iikoFront stand-in,
// creates the plugin, puts one delivery on its way, pays it as the courier would, and shows what the front got.
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Get.Front.LifePosPlugin;
using LifePos.Server;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Delivery;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

var settings = (ClientSettingsSection)ConfigurationManager.GetSection("userSettings/Get.Front.LifePosPlugin.Properties.Settings");
string Setting(string name) => settings.Settings.Get(name).Value.ValueXml.InnerText.Trim();

// 1. The LifePOS stand-in, on the address the plugin is set to, with the restaurant's account.
const string phone = "+79990001122", password = "courier-desk";
using var lifePos = new LifePosServer(phone, password, Setting("OrganizationId"), new Uri(Setting("ServerAdress")).Port);

// 2. The iikoFront stand-in, with a fresh data-storage folder.
var front = new InMemoryFront(Directory.CreateTempSubdirectory("lifepos-front-").FullName)
{
    TerminalsGroup = new TerminalsGroup { Name = "Кухня на Ленина" },
    Restaurant = new Restaurant { CompanyName = "ООО Пицца", Address = "Екатеринбург, ул. Ленина, 1" }
};
front.PaymentTypes.AddRange(new[]
{
    new PaymentType { Id = Guid.Parse(Setting("FiscalCashPaymentTypeId")), Name = "Наличные курьеру", Kind = PaymentTypeKind.Cash },
    new PaymentType { Id = Guid.Parse(Setting("FiscalCardPaymentTypeId")), Name = "Карта курьеру", Kind = PaymentTypeKind.Card },
    new PaymentType { Id = Guid.Parse(Setting("NonFiscalCashPaymentTypeId")), Name = "Наличные (без чека)", Kind = PaymentTypeKind.Cash },
    new PaymentType { Id = Guid.Parse(Setting("NonFiscalCardPaymentTypeId")), Name = "Карта (без чека)", Kind = PaymentTypeKind.Card }
});
var courier = new User { Name = "Иван Петров", CellPhone = "+79123456789", Code = "17" };
var pizzas = new ProductCategory { Name = "Пицца" };
var margherita = new Product { Name = "Маргарита", Category = pizzas, Price = 450, MeasuringUnitName = "шт", TaxPercent = 20 };
var cheese = new Product { Name = "Двойной сыр", Category = pizzas, Price = 60, MeasuringUnitName = "шт" };
PluginContext.Front = front;

// 3. The account, saved as the plugin's settings dialog saves it.
File.WriteAllText(Path.Combine(front.GetDataStorageDirectoryPath(), "AutorizationData.json"),
    JsonConvert.SerializeObject(new AutorizationDataDTO { Phone = phone, Password = password }));

// 4. iikoFront creates the plugin (after its licence check, which the stand-in does not make).
var plugin = new LifePosPlugin();

// 5. A delivery on its way: a pizza twice, one of them with extra cheese.
var order = new DeliveryOrder
{
    Number = 101,
    Courier = courier,
    Comment = "Домофон 12",
    Items = new IOrderItem[]
    {
        new OrderProductItem { Product = margherita, AssignedModifiers = new[] { new OrderModifierItem { Product = cheese } } },
        new OrderProductItem { Product = margherita }
    }
};
front.DeliveryOrders.Add(order);
front.SetDeliveryStatus(order, DeliveryStatus.OnWay);

var sale = lifePos.Item("deals/sales", order.Id.ToString());
if (sale == null)
{
    Console.WriteLine("The delivery did not reach LifePOS.");
    return 1;
}

Console.WriteLine();
Console.WriteLine($"LifePOS sale {sale["number"]} ({sale["status"]}), total {(int)sale["total_sum"]["value"] / 100m} RUB");
foreach (var position in sale["positions"].AsArray())
    Console.WriteLine($"  {position["name"]} x {position["quantity"]} at {(int)position["sale_price"]["value"] / 100m} = {(int)position["total_sum"]["value"] / 100m} RUB");
Console.WriteLine($"  courier: {lifePos.Item("employees", (string)sale["opened_by"]["guid"])?["name"]}");
Console.WriteLine($"  outlet:  {lifePos.Items("outlets").FirstOrDefault(o => (string)o["guid"] == (string)sale["outlet"]["guid"])?["name"]}");

// The courier takes the whole sum in cash with the phone app.
lifePos.PaySale(order.Id.ToString(), (int)sale["total_sum"]["value"], 0);
Console.WriteLine("The courier took the money in cash; waiting for the plugin's paid check...");
var waited = Stopwatch.StartNew();
while (!order.IsPaid && waited.Elapsed < TimeSpan.FromSeconds(30))
    Thread.Sleep(200);

Console.WriteLine();
Console.WriteLine(order.IsPaid ? $"Delivery {order.Number} is paid in the front:" : $"Delivery {order.Number} was not paid in 30 s.");
foreach (var payment in order.Payments)
    Console.WriteLine($"  {payment.Type.Name}: {payment.Sum} RUB");
Console.WriteLine($"  comment: {order.Comment}");
Console.WriteLine("Messages the cashier was shown:");
foreach (var message in front.Messages)
    Console.WriteLine("  " + message);

plugin.Dispose();
return order.IsPaid ? 0 : 1;
