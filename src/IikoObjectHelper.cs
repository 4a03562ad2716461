/*
 * Converts a point-of-sale product into a NomenclatureItem and submits it through ApiClient.
 * Before building the item, it reuses a matching category and unit of measure from the fetched
 * lists, or creates whichever is missing. The Add calls block on Result. The class also holds
 * helpers for modifier totals, tax codes and courier phone checks.
 */
using Get.Front.LifePosPlugin.Api;
using Get.Front.LifePosPlugin.DTO;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Get.Front.LifePosPlugin;

public class IikoObjectHelper
{
    public static NomenclatureItem ConvertAndSendProductInApi(IProduct product)
    {
        List<UomItem> uoms = ApiClient.Instance.GetUoms();

        List<ItemDTO> categories = ApiClient.Instance.GetCategories();
        ItemDTO categorie;

        // With no product category the lookup compares each guid against null; if nothing matches,
        // categorie stays null and the item gets an empty ItemDTO.
        if (categories != null && categories.Any(c => c.Guid == product.Category?.Id.ToString()))
        {
            categorie = categories.First(c => c.Guid == product.Category.Id.ToString());
        }
        else
        {
            var itemDtoTemp = product.Category == null
                ? null
                : new ItemDTO
                {
                    Guid = product.Category.Id.ToString(),
                    Name = product.Category.Name,
                };

            categorie = itemDtoTemp != null ? ApiClient.Instance.AddCategories(itemDtoTemp).Result : null;
        }


        UomItem uom;
        // Units match by symbol ignoring case, so a stored "kg" serves a product unit "KG".
        if (uoms != null && uoms.Any(u => u.Symbol.ToLower() == GetProductUom(product).ToLower()))
        {
            uom = uoms.First(u => u.Symbol.ToLower() == GetProductUom(product).ToLower());
        }
        else
        {
            // A one-character unit gets a trailing dot in Name, e.g. "l" becomes "l.", while
            // Symbol stays raw.
            var uomItemTemp = new UomItem()
            {
                Name = GetProductUom(product).Length <= 1 ? GetProductUom(product) + "." : GetProductUom(product),
                Symbol = product.MeasuringUnitName
            };

            uom = ApiClient.Instance.AddUom(uomItemTemp).Result;
        }

        var nomenclatureItem = new NomenclatureItem();

        try
        {
            // Price is stored times 100 as an int: 149.99 becomes 14999.
            nomenclatureItem = new NomenclatureItem
            {
                Name = product.Name,
                Category = categorie ?? new ItemDTO(),
                DefaultPrice = new DefaultPrice { Currency = "RUB", Value = Convert.ToInt32(product.Price * 100) },
                Description = string.IsNullOrEmpty(product.Description) ? string.Empty : product.Description,
                MadeIn = "RUS",
                Guid = product.Id.ToString(),
                Uom = uom,
                SettlementSubject = "Product",
                Tax = GetProductTax(product)
            };

            return ApiClient.Instance.AddNomenclatureItem(nomenclatureItem).Result;
        }
        catch (Exception ex)
        {
            // Only failures inside this try are logged and turned into null; lookup and creation
            // errors above reach the caller.
            PluginContext.Log.Error(ex.Message + Environment.NewLine + ex.StackTrace);
            return null;
        }
    }

    /// <summary>
    /// Sums ResultSum over all assigned modifiers, logging each one, and converts the total to int
    /// without the times-100 scaling used for prices.
    /// </summary>
    public static int GetModifiersCost(IOrderProductItem productItem)
    {
        var modifiers = productItem.AssignedModifiers;
        var modifiersTotalSum = modifiers.Sum(modifier => modifier.ResultSum);

        foreach (var modifier in modifiers)
        {
            PluginContext.Log.Info($"Modifier {modifier.Product.Name} with price {modifier.Product.Price} for product {productItem.Product.Name}");
        }

        PluginContext.Log.Info($"Sum of modifiers {modifiersTotalSum}");
        return Convert.ToInt32(modifiersTotalSum);
    }

    /// <summary>
    /// Percents 0, 10 and 20 map to their codes; any other percent, such as 18, or no percent gives
    /// "TaxFree".
    /// </summary>
    public static string GetProductTax(IProduct product)
    {
        if (product.TaxPercent.HasValue)
        {
            switch (product.TaxPercent.GetValueOrDefault())
            {
                case 0: return "Tax0";
                case 10: return "Tax10";
                case 20: return "Tax20";
            }
        }

        return "TaxFree";
    }

    private static string GetProductUom(IProduct product)
    {
        return product.MeasuringUnitName;
    }

    public static bool CheckValidCourierPhoneNumber(string cellPhone)
    {
        if (string.IsNullOrEmpty(cellPhone))
        {
            PluginContext.Log.Error("Номер мобильного телефона в карточке сотрудника не может быть пустым!");
            return false;
        }

        // Allows an optional 8 or +7 prefix, an optional bracketed 3-5 digit code, then 5 to 7
        // digits with optional hyphens; "+7(912)345-67-89" matches.
        const string pattern = @"^((8|\+7)-?)?\(?\d{3,5}\)?-?\d{1}-?\d{1}-?\d{1}-?\d{1}-?\d{1}((-?\d{1})?-?\d{1})?$";
        return Regex.Match(cellPhone, pattern).Success;
    }
}
