/*
 * Converts a staged PrestaShop order's detail lines into unsaved nopCommerce order items, and
 * saves order addresses. PrepareItemsAsync reads the detail rows staged under the order, or the
 * order's embedded order_rows when none are staged. For each line it resolves the mapped product
 * and combination and converts prices, discounts and weight. A line whose product cannot be
 * resolved is either skipped with a warning or bound to a placeholder product. SaveAddressAsync
 * inserts an address built from PrestaShop JSON, or a placeholder when no address object is given.
 */
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Catalog;
using Nop.Services.Discounts;
using Nop.Services.Orders;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using static MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers.HtmlHelper;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    /// <summary>
    /// Returns one PreparedItem per usable detail line in source order. The items keep the default
    /// OrderId until the caller sets it.
    /// </summary>
    protected async Task<IList<PreparedItem>> PrepareItemsAsync(MigrationContext context, System.Text.Json.JsonElement order)
    {
        var settings = context.Settings;
        var orderPsId = PrestashopId.For(PrestashopEntityType.Order, PrestashopJson.Id(order));
        var details = GetChildRows(orderPsId, PrestashopEntityType.OrderDetail)
            .Select(row => (row.PrestashopId, detail: PrestashopJson.Parse(row.Json))).ToList();
        // Embedded order_rows get detail ids built the same way as those of staged rows.
        if (!details.Any())
        {
            details = PrestashopJson.Assoc(order, "order_rows")
                .Select(d => (PrestashopId.For(PrestashopEntityType.OrderDetail, PrestashopJson.Id(d)), detail: d)).ToList();
        }
        var items = new List<PreparedItem>();
        foreach (var (detailId, detail) in details)
        {
            // Quantity is at least 1: a missing, zero or negative product_quantity gives 1.
            var quantity = Math.Max(1, PrestashopJson.Int(detail, "product_quantity") ?? 1);
            // The name falls back to "#" plus the product id and feeds both warnings and the
            // attribute description.
            var productName = PrestashopJson.Str(detail, "product_name") ?? "#" + PrestashopJson.Str(detail, "product_id");
            var productMap = await _services.MapService.GetAsync(context.StoreId, PrestashopId.For(PrestashopEntityType.Product, PrestashopJson.Long(detail, "product_id") ?? 0));
            // Only a mapping whose Nop entity is a Product is followed. The isVirtual flag comes
            // from that mapping's extra JSON.
            var product = productMap?.NopEntityName == nameof(Product) ? await _productService.GetProductByIdAsync(productMap.NopEntityId) : null;
            var isPlaceholder = false;
            var isVirtual = false;
            if (product != null && !string.IsNullOrEmpty(productMap.ExtraJson))
            {
                var extra = PrestashopJson.Parse(productMap.ExtraJson);
                isVirtual = extra.ValueKind == System.Text.Json.JsonValueKind.Object && PrestashopJson.Bool(extra, "isVirtual");
            }
            // For an unresolved product with placeholders turned off, the line is warned about and
            // dropped. Otherwise a placeholder product stands in and the line is marked as a
            // placeholder.
            if (product == null)
            {
                if (!settings.PlaceholderProductsForDeletedProducts)
                {
                    await WarnAsync(context, $"Order line product '{productName}' was not imported for order #{PrestashopJson.Str(order, "reference")}.", PrestashopEntityType.OrderDetail, detailId);
                    continue;
                }
                product = await GetPlaceholderProductAsync(context, order, detail);
                isPlaceholder = true;
            }
            ProductAttributeCombination combination = null;
            var combinationId = PrestashopJson.Long(detail, "product_attribute_id") ?? 0;
            // Combinations are looked up only for real products, through a mapping to a
            // ProductAttributeCombination, so placeholder lines carry no attributes.
            if (combinationId > 0 && !isPlaceholder)
            {
                var combinationMap = await _services.MapService.GetAsync(context.StoreId, PrestashopId.For(PrestashopEntityType.Combination, combinationId));
                if (combinationMap?.NopEntityName == nameof(ProductAttributeCombination))
                    combination = await _productAttributeService.GetProductAttributeCombinationByIdAsync(combinationMap.NopEntityId);
            }
            var attributesXml = combination?.AttributesXml ?? string.Empty;
            var description = combination == null ? null : await _productAttributeFormatter.FormatAttributesAsync(product, attributesXml);
            // Without formatted attributes, the description is the HTML-encoded text after the
            // first " - " in the product name: "Shirt - Size: M" gives "Size: M". A marker at
            // position 0 is ignored.
            if (string.IsNullOrEmpty(description))
            {
                var marker = productName.IndexOf(" - ", StringComparison.Ordinal);
                description = marker > 0 ? Encode(productName[(marker + 3)..]) : string.Empty;
            }
            // A download deadline is appended as a yyyy-MM-dd date, after an HTML line break when
            // a description already exists.
            if (context.PsDate(detail, "download_deadline") is { } downloadDeadline)
                description = (string.IsNullOrEmpty(description) ? string.Empty : description + "<br />") + $"Last possible downloading date: {downloadDeadline:yyyy-MM-dd}";
            // Unit prices fall back to the line totals, and line totals fall back to unit price
            // times the clamped quantity.
            var unitIncl = PrestashopJson.Dec(detail, "unit_price_tax_incl") ?? PrestashopJson.Dec(detail, "total_price_tax_incl") ?? 0;
            var unitExcl = PrestashopJson.Dec(detail, "unit_price_tax_excl") ?? PrestashopJson.Dec(detail, "total_price_tax_excl") ?? 0;
            var totalIncl = PrestashopJson.Dec(detail, "total_price_tax_incl") ?? unitIncl * quantity;
            var totalExcl = PrestashopJson.Dec(detail, "total_price_tax_excl") ?? unitExcl * quantity;
            var reductionIncl = PrestashopJson.Dec(detail, "reduction_amount_tax_incl") ?? 0m;
            var reductionExcl = PrestashopJson.Dec(detail, "reduction_amount_tax_excl") ?? 0m;
            // A plain reduction_amount is used for both tax variants only when neither
            // tax-specific amount is set.
            if (reductionIncl == 0 && reductionExcl == 0 && (PrestashopJson.Dec(detail, "reduction_amount") ?? 0) > 0)
                reductionIncl = reductionExcl = PrestashopJson.Dec(detail, "reduction_amount") ?? 0;
            var percent = PrestashopJson.Dec(detail, "reduction_percent") ?? 0;
            // A percentage reduction applies to original_product_price and is scaled to
            // tax-inclusive by the unit price ratio. Base 50 at 10% gives 5 excluding tax, and
            // with unit prices 12 and 10 it gives 6 including tax.
            if (reductionExcl == 0 && percent > 0)
            {
                var basePrice = PrestashopJson.Dec(detail, "original_product_price") ?? 0;
                reductionExcl = basePrice * percent / 100;
                reductionIncl = unitExcl != 0 ? reductionExcl * unitIncl / unitExcl : reductionExcl;
            }
            decimal? weight = null;
            // Weight is converted from the shop's weight unit to the store's base weight; a
            // missing weight stays null.
            if (PrestashopJson.Dec(detail, "product_weight") is { } w) weight = (await _services.WeightHelper.ToBaseWeightAsync(w, context.Shop?.WeightUnit)).Item1;
            // Reductions are treated as per unit and multiplied by the quantity. Every money value
            // goes through the same currency conversion for the order.
            items.Add(new PreparedItem(new OrderItem
            {
                OrderItemGuid = Guid.NewGuid(),
                ProductId = product.Id,
                Quantity = quantity,
                UnitPriceInclTax = await ToOrderPrimaryAsync(context, order, unitIncl),
                UnitPriceExclTax = await ToOrderPrimaryAsync(context, order, unitExcl),
                PriceInclTax = await ToOrderPrimaryAsync(context, order, totalIncl),
                PriceExclTax = await ToOrderPrimaryAsync(context, order, totalExcl),
                DiscountAmountInclTax = await ToOrderPrimaryAsync(context, order, reductionIncl * quantity),
                DiscountAmountExclTax = await ToOrderPrimaryAsync(context, order, reductionExcl * quantity),
                OriginalProductCost = await ToOrderPrimaryAsync(context, order, PrestashopJson.Dec(detail, "original_product_price") ?? 0),
                AttributeDescription = description,
                AttributesXml = attributesXml,
                DownloadCount = 0,
                IsDownloadActivated = false,
                LicenseDownloadId = null,
                ItemWeight = weight,
                RentalStartDateUtc = null,
                RentalEndDateUtc = null
            }, detailId, detail, product, isPlaceholder, isVirtual, combination));
            combination = null;
        }
        return items;
    }

    /// <summary>
    /// Each call inserts a new Address row, so two calls with the same JSON produce two addresses.
    /// </summary>
    protected async Task<Address> SaveAddressAsync(MigrationContext context, System.Text.Json.JsonElement address, Customer customer, string email)
    {
        Address result;
        if (address.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // The builder receives the customer's first and last name joined by a space, and it
            // reports its warnings once per key.
            result = await _services.AddressHelper.BuildAsync(address, context.Shop!, email, customer.FirstName + " " + customer.LastName,
                (key, message) => WarnOnceAsync(context, key, message));
        }
        else
        {
            // The placeholder uses the customer's names passed through NameHelper.OrDash, the
            // given email, and the country mapped from the shop's default country id. Without a
            // shop, the country stays null.
            await WarnOnceAsync(context, "order-address-missed", "Any of order addresses missed. Generating placeholders.");
            var country = context.Shop == null ? null : await _services.AddressHelper.GetCountryByPsIdAsync(context.Shop, context.Shop.DefaultCountryId);
            result = new Address
            {
                FirstName = NameHelper.OrDash(customer.FirstName),
                LastName = NameHelper.OrDash(customer.LastName),
                Email = email,
                CountryId = country?.Id,
                CreatedOnUtc = DateTime.UtcNow
            };
        }
        await _addressService.InsertAddressAsync(result);
        return result;
    }
}
