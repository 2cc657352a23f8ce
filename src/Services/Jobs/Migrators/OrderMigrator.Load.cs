/*
 * Loads one staged PrestaShop order into nopCommerce by creating it, updating it, or completing
 * one that was inserted earlier but never finished. LoadOrderAsync first skips orders that are
 * outside the dates, or unpaid or cancelled when settings exclude them. A content hash of the
 * order and its staged children, checked against the saved mapping, then chooses between skipping,
 * UpdateOrderAsync, completion and creation through CreateOrderAsync. Next it inserts missing
 * lines, notes, messages, shipments and discount usage, adjusts stock once per order and updates
 * counters in the context bag. The mapping is saved with the hash last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Order migrator
/// </summary>
public partial class OrderMigrator : EntityMigratorBase
{
    /// <summary>
    /// Load order
    /// </summary>
    /// <param name="context">Context</param>
    /// <param name="row">Row</param>
    /// <param name="json">JSON document</param>
    /// <returns>Load result</returns>
    protected async Task<LoadResult> LoadOrderAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        var shop = context.Shop;
        var psId = PrestashopJson.Id(json);
        var reference = PrestashopJson.Str(json, "reference")?.Trim();
        // The name used in messages is the trimmed reference, or the PrestaShop id when the
        // reference is empty.
        var name = string.IsNullOrEmpty(reference)
            ? psId.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : reference;

        // Skip checks run in order: dates, then the valid flag unless unpaid orders are imported,
        // then cancelled status unless cancelled orders are imported.
        if (!IsInDates(context, json))
            return LoadResult.Skipped("BRIVIREN.Order.NotInDates", 0);

        if (!PrestashopJson.Bool(json, "valid") && !settings.ImportUnpaidOrders)
            return LoadResult.Skipped("BRIVIREN.Order.SkippedUnpaid", 0);

        if (GetOrderStatus(context, json).Cancelled && !settings.ImportCancelledOrders)
            return LoadResult.Skipped("BRIVIREN.Order.SkippedCancelled", 0);

        var updatedAt = context.PsDate(json, "date_upd");

        // The hash covers the row JSON followed by each staged child's JSON, with children sorted
        // ordinally by staged id and joined by U+0001. A change in any child then changes the
        // hash, whatever the staging order.
        var contentHash = MigrationMapService.GetContentHash(row.Json
            + string.Join("\u0001", _children.TryGetValue(row.PrestashopId, out var children)
                ? children.OrderBy(child => child.PrestashopId, StringComparer.Ordinal)
                    .Select(child => child.Json)
                : Array.Empty<string>()));

        var map = await _services.MapService.GetAsync(context.StoreId, row.PrestashopId);
        // A mapping whose order cannot be found, or is marked deleted, falls through to creating a
        // new order.
        var existing = map is null ? null : await _orderService.GetOrderByIdAsync(map.NopEntityId);
        var completing = false;

        if (existing is not null && !existing.Deleted)
        {
            // A stored hash means the order was fully loaded before, so it is skipped when
            // ShouldUpdate declines, else updated in place. A mapping without a hash is the one
            // CreateOrderAsync saves right after insertion, so the remaining parts are completed
            // now.
            if (!string.IsNullOrEmpty(map.ContentHash))
            {
                if (!ShouldUpdate(context, map, updatedAt, contentHash))
                    return LoadResult.Skipped(nopEntityId: existing.Id);

                return await UpdateOrderAsync(context, existing, row, json, contentHash);
            }

            completing = true;

            await LogAsync(context, MigrationLogLevel.Info,
                $"Order {name} already exist. Completing missing details.",
                entityType: PrestashopEntityType.Order, prestashopId: row.PrestashopId, nopEntityId: existing.Id);
        }

        // Amounts are taken unconverted only when the context has no shop currency and the shop
        // code differs, ignoring case, from the primary currency code. The flag is also passed to
        // BuildNotes.
        var currencyAsIs = context.ShopCurrency is null
            && !string.Equals(shop?.CurrencyCode, context.PrimaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase);

        if (currencyAsIs)
        {
            await WarnOnceAsync(context, "BRIVIREN.Order.CurrencyAsIs",
                $"The shop currency '{shop?.CurrencyCode}' has no matching store currency. Order amounts are imported as-is, with no currency conversion.");
        }

        var items = await PrepareItemsAsync(context, json);

        // An order with no lines, or with any non-virtual line, requires shipping.
        var requiresShipping = !items.Any() || items.Any(item => !item.IsVirtual);
        var stockAdjusted = false;

        Order order;
        PsOrderStatus status;

        if (completing)
        {
            order = existing;
            status = GetOrderStatus(context, json);

            // When completing, the stockAdjusted flag in the mapping's extra JSON prevents a
            // second stock deduction.
            stockAdjusted = !string.IsNullOrEmpty(map.ExtraJson)
                && PrestashopJson.Parse(map.ExtraJson) is { ValueKind: JsonValueKind.Object } extra
                && PrestashopJson.Bool(extra, "stockAdjusted");
        }
        else
        {
            (order, status) = await CreateOrderAsync(context, row, json, requiresShipping, items, reference, name);
        }

        // Completion inserts only lines whose detail mapping does not point at an existing item of
        // this order; a new order inserts every line.
        var existingItemIds = completing
            ? (await _orderService.GetOrderItemsAsync(order.Id)).Select(item => item.Id).ToHashSet()
            : new HashSet<int>();

        foreach (var item in items)
        {
            var detailMap = completing
                ? await _services.MapService.GetAsync(context.StoreId, item.DetailId)
                : null;

            if (detailMap is not null && detailMap.ParentNopEntityId == order.Id && existingItemIds.Contains(detailMap.NopEntityId))
                continue;

            item.Item.OrderId = order.Id;
            await _orderService.InsertOrderItemAsync(item.Item);

            // Each line mapping records the order id as its parent, which the completion check
            // above relies on.
            await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.OrderDetail, item.DetailId,
                nameof(OrderItem), item.Item.Id, context.Run.Id, true, null, order.Id, null, null, null);
        }

        // The expected total is subtotal minus subtotal discount plus shipping plus the wrapping
        // fee, all tax-inclusive. A gap over 0.05 is only reported: subtotal 100, discount 10 and
        // shipping 5 against a total of 90 reports an adjustment of -5.00.
        var itemsTotal = order.OrderSubtotalInclTax - order.OrderSubTotalDiscountInclTax
            + order.OrderShippingInclTax + order.PaymentMethodAdditionalFeeInclTax;

        if (!completing && Math.Abs(itemsTotal - order.OrderTotal) > 0.05m)
        {
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            await WarnAsync(context,
                $"Order {name}: order total adjusted by {(order.OrderTotal - itemsTotal).ToString("0.00", invariant)} (discounts, fees, tax). Items total is {itemsTotal.ToString("0.00", invariant)}, order total is {order.OrderTotal.ToString("0.00", invariant)}.",
                entityType: PrestashopEntityType.Order, prestashopId: row.PrestashopId, nopEntityId: order.Id);
        }

        // Notes are written for new orders, and for completed ones only when the order has none
        // yet. Each note takes the order's creation date.
        if (settings.ImportOrderNotes && (!completing
            || !(await _orderService.GetOrderNotesByOrderIdAsync(order.Id)).Any()))
        {
            foreach (var comment in BuildNotes(context, json, items, currencyAsIs))
            {
                await _orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = order.Id,
                    Note = comment,
                    DisplayToCustomer = false,
                    CreatedOnUtc = order.CreatedOnUtc
                });
            }
        }

        await SaveMessagesAsync(context, order, json);
        await SaveShipmentsAsync(context, order, json, status);
        await SaveDiscountUsageAsync(context, order, json);

        // Stock is deducted at most once per order, only for orders that are not cancelled and
        // whose shipping status is NotYetShipped, and never for placeholder lines.
        if (settings.AdjustStockOnOrderImport
            && !stockAdjusted
            && order.OrderStatus != OrderStatus.Cancelled
            && order.ShippingStatus == ShippingStatus.NotYetShipped)
        {
            foreach (var item in items.Where(item => !item.IsPlaceholder))
            {
                // The deducted quantity is the ordered quantity minus refunded and returned ones:
                // 5 ordered, 1 refunded and 1 returned removes 3. Non-positive results are
                // skipped.
                var quantity = (PrestashopJson.Int(item.Detail, "product_quantity") ?? 0)
                    - (PrestashopJson.Int(item.Detail, "product_quantity_refunded") ?? 0)
                    - (PrestashopJson.Int(item.Detail, "product_quantity_return") ?? 0);

                if (quantity > 0)
                    await _productService.AdjustInventoryAsync(item.Product, -quantity, item.Item.AttributesXml, $"Order #{name}");
            }

            stockAdjusted = true;

            // The flag is saved at once without a hash. If the final save below is never reached,
            // a later completion pass sees stockAdjusted and does not deduct again.
            await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.Order, row.PrestashopId,
                nameof(Order), order.Id, context.Run.Id, true, null, 0, null, null,
                new JsonObject { ["stockAdjusted"] = true }.ToJsonString());
        }

        if (items.Any(item => item.IsPlaceholder))
        {
            // Counts, across the run, the orders with at least one placeholder line.
            context.Bag["BRIVIREN.OrderPlaceholder"] = context.Bag.TryGetValue("BRIVIREN.OrderPlaceholder", out var countObj) && countObj is int count ? count + 1 : 1;
        }

        // Keeps the earliest creation date seen. The value is replaced when it is absent, is not a
        // DateTime, or is later than this order's date.
        if (!context.Bag.TryGetValue("BRIVIREN.LastOrderDate", out var lastOrderDate) || lastOrderDate is not DateTime lastDate
            || order.CreatedOnUtc < lastDate)
        {
            context.Bag["BRIVIREN.LastOrderDate"] = order.CreatedOnUtc;
        }

        var extraObject = new JsonObject
        {
            ["reference"] = reference,
            ["id_cart"] = PrestashopJson.Long(json, "id_cart"),
            ["valid"] = PrestashopJson.Bool(json, "valid"),
            ["total_products_wt"] = PrestashopJson.Dec(json, "total_products_wt") ?? PrestashopJson.Dec(json, "total_products").GetValueOrDefault(),
            ["stockAdjusted"] = stockAdjusted
        };

        // This final save stores the update date, the hash and the extra JSON. The stored hash is
        // what later runs read as a fully loaded order.
        await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.Order, row.PrestashopId,
            nameof(Order), order.Id, context.Run.Id, true, reference ?? string.Empty, 0,
            updatedAt, contentHash, extraObject.ToJsonString());

        // Both completed and newly created orders report Inserted.
        return LoadResult.Inserted(order.Id);
    }

    /// <summary>
    /// Staged id of an order detail, taken from its id field, with 0 when that field is missing.
    /// </summary>
    internal static string DetailId(JsonElement child)
        => PrestashopId.For("order_detail", PrestashopJson.Long(child, "id").GetValueOrDefault());

    /// <summary>
    /// True when the state's name contains the word, ignoring case; a null state or name gives
    /// false.
    /// </summary>
    internal static bool OrderStateHasFlag(PsOrderState value, string word)
        => value?.Name?.Contains(word, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Word of the names of error order states.</summary>
    protected const string ErrorStateWord = "error";

    /// <summary>Word of the names of refund order states.</summary>
    protected const string RefundStateWord = "refund";

    /// <summary>
    /// Prepared item
    /// </summary>
    protected partial record PreparedItem(OrderItem Item, string DetailId, JsonElement Detail, Nop.Core.Domain.Catalog.Product Product,
        bool IsPlaceholder, bool IsVirtual, Nop.Core.Domain.Catalog.ProductAttributeCombination Combination);
}
