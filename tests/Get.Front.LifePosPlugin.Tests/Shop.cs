using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Get.Front.LifePosPlugin.Api;
using Get.Front.LifePosPlugin.Properties;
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
using Xunit;

namespace Get.Front.LifePosPlugin.Tests;

/// <summary>
/// Tests in this collection run one at a time, because every Shop rewrites the same static settings
/// and context and deletes the shared folder.
/// </summary>
[CollectionDefinition("Plugin", DisableParallelization = true)]
public class PluginCollection
{
}

// One restaurant for one test: the LifePOS stand-in, the iikoFront stand-in and the plugin's settings, all fresh.
// The plugin keeps its data path in a static field, so every test uses the same data-storage folder, emptied first.
public sealed class Shop : IDisposable
{
    public const string Phone = "+79990001122", Password = "secret";
    /// <summary>
    /// The process id keeps separate test processes apart, while every Shop in one process shares
    /// this folder.
    /// </summary>
    private static readonly string DataFolder = Path.Combine(Path.GetTempPath(), $"lifepos-tests-{Environment.ProcessId}");

    public readonly LifePosServer LifePos = new(Phone, Password, "org-1");
    public readonly InMemoryFront Front;
    /// <summary>
    /// The constructor writes the Id strings of all four types into the plugin's settings.
    /// </summary>
    public readonly PaymentType FiscalCash = Type("Наличные", PaymentTypeKind.Cash), FiscalCard = Type("Карта", PaymentTypeKind.Card);
    public readonly PaymentType NonFiscalCash = Type("Наличные б/ч", PaymentTypeKind.Cash), NonFiscalCard = Type("Карта б/ч", PaymentTypeKind.Card);
    public readonly User Courier = new() { Name = "Иван Петров", CellPhone = "+79123456789", Code = "17" };
    public readonly Product Pizza = new() { Name = "Маргарита", Category = new() { Name = "Пицца" }, Price = 450, MeasuringUnitName = "шт", TaxPercent = 20 };
    public readonly Product Cheese = new() { Name = "Сыр", Price = 60, MeasuringUnitName = "шт" };
    public readonly Product Cola = new() { Name = "Кола", Price = 100, MeasuringUnitName = "бут" };
    public LifePosPlugin Plugin;
    /// <summary>
    /// Counter behind order numbers, so the first Order call gives number 1 and the next gives 2.
    /// Numbers are unique only within this Shop.
    /// </summary>
    private int _lastNumber;

    public Shop(bool configured = true)
    {
        // The recursive delete removes every file a previous test left, such as an account file,
        // before the front is built on the folder.
        if (Directory.Exists(DataFolder))
            Directory.Delete(DataFolder, true);
        Front = new InMemoryFront(DataFolder)
        {
            TerminalsGroup = new TerminalsGroup { Name = "Кухня" },
            Restaurant = new Restaurant { CompanyName = "Пицца", Address = "ул. Ленина, 1" }
        };
        Front.PaymentTypes.AddRange(new[] { FiscalCash, FiscalCard, NonFiscalCash, NonFiscalCard });
        // The plugin is only created later, in Start, after this context and the settings below
        // are in place.
        PluginContext.Front = Front;

        var settings = Settings.Default;
        settings.ServerAdress = LifePos.Address;
        settings.OrganizationId = "org-1";
        settings.LegalEntityId = "legal-1";
        settings.FiscalCashPaymentTypeId = FiscalCash.Id.ToString();
        settings.FiscalCardPaymentTypeId = FiscalCard.Id.ToString();
        settings.NonFiscalCashPaymentTypeId = NonFiscalCash.Id.ToString();
        settings.NonFiscalCardPaymentTypeId = NonFiscalCard.Id.ToString();
        settings.PaidOrdersCheckTimeout = 1;
        settings.PayExtraInCash = false;
        // Clears any client instance an earlier test left in the static field.
        ApiClient.Instance = null;

        // With configured false no account file exists, so a test can start the plugin
        // unconfigured and call SaveAccount later.
        if (configured)
            SaveAccount();
    }

    // The account, saved as the settings dialog saves it.
    public void SaveAccount() =>
        File.WriteAllText(AutorizationFile, JsonConvert.SerializeObject(new AutorizationDataDTO { Phone = Phone, Password = Password }));

    public string AutorizationFile => Path.Combine(DataFolder, "AutorizationData.json");

    /// <summary>
    /// Keeps the latest plugin in Plugin so that Stop and Dispose can reach it.
    /// </summary>
    public LifePosPlugin Start() => Plugin = new LifePosPlugin();

    // Stops the plugin as the host would.
    public void Stop() => Plugin?.Dispose();

    public DeliveryOrder Order(User courier, params IOrderItem[] items)
    {
        var order = new DeliveryOrder { Number = ++_lastNumber, Courier = courier, Items = items };
        Front.DeliveryOrders.Add(order);
        return order;
    }

    // A delivery with a pizza twice, one with cheese: 960 RUB.
    public DeliveryOrder SendPizzas()
    {
        var order = Order(Courier, Item(Pizza, Cheese), Item(Pizza));
        Front.SetDeliveryStatus(order, DeliveryStatus.OnWay);
        return order;
    }

    public JsonObject Sale(DeliveryOrder order) => LifePos.Item("deals/sales", order.Id.ToString());

    public static OrderProductItem Item(Product product, params Product[] modifiers) =>
        new() { Product = product, AssignedModifiers = modifiers.Select(m => new OrderModifierItem { Product = m }).ToList() };

    // The paid check pays the order in the front, then moves it from the sent to the paid cache: waits for the last.
    public bool WaitForPaidCheck(DeliveryOrder order) =>
        WaitFor(() => Front.Log.Lines.Any(l => l.EndsWith($"number {order.Number} was removed from SentDeliveryOrder cache!")));

    public static bool WaitFor(Func<bool> condition, int seconds = 10)
    {
        var waited = Stopwatch.StartNew();
        // Polls every 100 ms until the condition holds or the time runs out.
        while (!condition() && waited.Elapsed < TimeSpan.FromSeconds(seconds))
            Thread.Sleep(100);
        // The condition is checked once more after the loop, so one met right at the deadline
        // still counts. A timeout returns false instead of throwing.
        return condition();
    }

    /// <summary>
    /// Returns the node's "value" field as it is, with no conversion. For example, {"value": 96000}
    /// gives 96000.
    /// </summary>
    public static decimal Kopecks(JsonNode sum) => (decimal)sum["value"];

    /// <summary>
    /// Formats each payment as "type name" and sum, joined by ", ". An order with no payments gives
    /// an empty string.
    /// </summary>
    public static string Payments(DeliveryOrder order) => string.Join(", ", order.Payments.Select(p => $"{p.Type.Name} {p.Sum}"));

    public void Dispose()
    {
        // The plugin is stopped first, then the server it talks to.
        Stop();
        LifePos.Dispose();
    }

    private static PaymentType Type(string name, PaymentTypeKind kind) => new() { Name = name, Kind = kind };
}
