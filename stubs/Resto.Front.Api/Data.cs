// Stand-in for iikoFront's plugin API (Resto.Front.Api): the front's data, with the members the LifePOS plugin reads.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Data.Assortment
{
    /// <summary>
    /// These are plain classes with setters, so the host builds products, orders, users and payment
    /// types itself. In iikoFront the plugin gets these entities from the front through read-only
    /// interfaces. Here the orders' sums are only what the getters below compute from prices and
    /// amounts.
    /// </summary>
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        ProductCategory Category { get; }
        decimal Price { get; }
        string Description { get; }
        string MeasuringUnitName { get; }
        decimal? TaxPercent { get; }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public ProductCategory Category { get; set; }
        public decimal Price { get; set; }
        public string Description { get; set; }
        public string MeasuringUnitName { get; set; }
        public decimal? TaxPercent { get; set; }
    }

    public class ProductCategory
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrderItem
    {
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        IReadOnlyList<OrderModifierItem> AssignedModifiers { get; }
    }

    public class OrderProductItem : IOrderProductItem
    {
        public bool Deleted { get; set; }
        public IProduct Product { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal ResultSum => Product.Price * Amount;
        public IReadOnlyList<OrderModifierItem> AssignedModifiers { get; set; } = new List<OrderModifierItem>();
    }

    public class OrderModifierItem
    {
        public IProduct Product { get; set; }
        public decimal ResultSum => Product.Price;
    }
}

namespace Resto.Front.Api.Data.Delivery
{
    public enum DeliveryStatus
    {
        New,
        OnWay,
        Closed,
        Cancelled
    }

    public interface IDeliveryOrder
    {
        Guid Id { get; }
        int Number { get; }
        IUser Courier { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<PaymentItem> Payments { get; }
        decimal ResultSum { get; }
        string Comment { get; }
        DeliveryStatus DeliveryStatus { get; }
    }

    public class DeliveryOrder : IDeliveryOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public IUser Courier { get; set; }
        public IReadOnlyList<IOrderItem> Items { get; set; } = new List<IOrderItem>();
        public IReadOnlyList<PaymentItem> Payments { get; set; } = new List<PaymentItem>();
        public string Comment { get; set; }
        public DeliveryStatus DeliveryStatus { get; set; } = DeliveryStatus.New;
        public bool IsPaid { get; set; }

        public decimal ResultSum => Items.Where(i => !i.Deleted).OfType<IOrderProductItem>()
            .Sum(i => i.ResultSum + i.AssignedModifiers.Sum(m => m.ResultSum));
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind
    {
        Cash,
        Card
    }

    public class PaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
    }

    public class PaymentItem
    {
        public decimal Sum { get; set; }
        public PaymentType Type { get; set; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        string CellPhone { get; }
        string Code { get; }
    }

    public class User : IUser
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string CellPhone { get; set; }
        public string Code { get; set; }
    }

    // What AuthenticateByPin gives; the stand-in checks no PIN.
    public class Credentials
    {
        public Credentials(string pin) => Pin = pin;

        public string Pin { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public class TerminalsGroup
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public class Restaurant
    {
        public string Address { get; set; }
        public string CompanyName { get; set; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) => Entity = entity;

        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Devices
{
    public class ReceiptPrinter : IReceiptPrinter
    {
    }
}
