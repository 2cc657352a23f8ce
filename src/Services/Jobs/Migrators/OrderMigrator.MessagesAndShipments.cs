/*
 * Turns a PrestaShop order's staged child rows into nopCommerce records attached to an order that
 * is already saved. Customer messages become order notes, order-carrier rows become shipments, and
 * order cart rules become discount usage history. Each record it creates is written to the
 * migration map with the nop order as its parent. IsImportedForOrderAsync reads that parent, so a
 * rerun skips rows already imported for the same order. UpdateOrderAsync handles an order that is
 * migrated again: it refreshes the statuses, saves the order, adds any new shipments and messages,
 * writes a summary note, and then rewrites the order's map entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    /// <summary>
    /// True only when a map entry exists for the PrestaShop id and its parent is this nop order. A
    /// row mapped under another order counts as not imported; for example, a parent of 17 checked
    /// against order 18 gives false.
    /// </summary>
    protected async Task<bool> IsImportedForOrderAsync(MigrationContext context, string id, int orderId)
    {
        MigrationMap map = await _services.MapService.GetAsync(context.StoreId, id);
        return map != null && map.ParentNopEntityId == orderId;
    }

    protected async Task<int> SaveMessagesAsync(MigrationContext context, Order order, JsonElement json)
    {
        PrestashopMigrationSettings settings = context.Settings;
        // When the setting is off, no staging rows are read and the method returns 0.
        if (!settings.ImportCustomerMessagesAsOrderNotes)
            return 0;
        string orderId = PrestashopId.For(PrestashopEntityType.Order, PrestashopJson.Id(json));
        // Messages under each of the order's customer threads come first, then messages staged
        // directly under the order. The same message can be reached both ways.
        var rows = GetChildRows(orderId, PrestashopEntityType.CustomerThread).SelectMany(thread => GetChildRows(thread.PrestashopId, PrestashopEntityType.CustomerMessage)).Concat(GetChildRows(orderId, PrestashopEntityType.CustomerMessage)).ToList();
        int saved = 0;
        foreach (MigrationStaging row in rows)
        {
            // The map entry is saved straight after each insert, so a message reached both through
            // a thread and directly is imported only once.
            if (await IsImportedForOrderAsync(context, row.PrestashopId, order.Id))
                continue;
            JsonElement messageJson = PrestashopJson.Parse(row.Json);
            string text = PrestashopJson.Str(messageJson, "message")?.Trim();
            // Blank or whitespace-only messages get no map entry, so they are checked again on
            // each run.
            if (string.IsNullOrEmpty(text))
                continue;
            bool isPrivate = PrestashopJson.Bool(messageJson, "is_private", false);
            // A positive id_employee labels the note as staff; a missing or zero id labels it as
            // customer. The customer sees the note only when the setting allows it and the message
            // is not private. With no date_add, the note takes the order's creation date.
            var note = new OrderNote { OrderId = order.Id, Note = "Prestashop " + ((PrestashopJson.Long(messageJson, "id_employee") ?? 0) > 0 ? "staff" : "customer") + " message:\n" + text, DisplayToCustomer = settings.ShowCustomerMessagesToCustomer && !isPrivate, CreatedOnUtc = context.PsDate(messageJson, "date_add") ?? order.CreatedOnUtc };
            await _orderService.InsertOrderNoteAsync(note);
            // This runs after the insert so note.Id is set. The parent order id stored here is the
            // value IsImportedForOrderAsync compares.
            await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.CustomerMessage, row.PrestashopId, nameof(OrderNote), note.Id, context.Run.Id, createdByPlugin: true, parentNopEntityId: order.Id);
            saved++;
        }
        return saved;
    }

    protected async Task<int> SaveShipmentsAsync(MigrationContext context, Order order, JsonElement json, PsOrderStatus status)
    {
        // No shipments are made when the setting is off or the order does not require shipping.
        if (!context.Settings.CreateShipmentsFromOrderCarriers || order.ShippingStatus == ShippingStatus.ShippingNotRequired)
            return 0;
        string orderId = PrestashopId.For(PrestashopEntityType.Order, PrestashopJson.Id(json));
        IList<MigrationStaging> carriers = GetChildRows(orderId, PrestashopEntityType.OrderCarrier);
        int created = 0;
        // Order items and the detail lookup are loaded lazily, on the first carrier that passes
        // the filters, so orders with no usable carrier never query them.
        IList<OrderItem> orderItems = null; IDictionary<int, JsonElement> detailsByItem = null;
        foreach (MigrationStaging row in carriers)
        {
            JsonElement orderCarrier = PrestashopJson.Parse(row.Json);
            string trackingNumber = PrestashopJson.Str(orderCarrier, "tracking_number")?.Trim();
            // A carrier without its own tracking number falls back to the order-level
            // shipping_number.
            if (string.IsNullOrEmpty(trackingNumber))
                trackingNumber = PrestashopJson.Str(json, "shipping_number")?.Trim();
            // A carrier row is used only when the order status counts as shipped or a tracking
            // number exists. Skipped rows get no map entry and are looked at again on a later run.
            if (!(status.Shipped || !string.IsNullOrEmpty(trackingNumber)))
                continue;
            if (await IsImportedForOrderAsync(context, row.PrestashopId, order.Id))
                continue;
            if (orderItems == null)
            {
                orderItems = await _orderService.GetOrderItemsAsync(order.Id);
                detailsByItem = new Dictionary<int, JsonElement>();
                // Keys each PrestaShop order detail by the nop order item it maps to. Details with
                // no mapping (id 0) are left out, so their items later ship their full ordered
                // quantity.
                foreach (MigrationStaging detail in GetChildRows(orderId, PrestashopEntityType.OrderDetail))
                {
                    int mapped = await _services.MapService.GetNopIdAsync(context.StoreId, detail.PrestashopId);
                    if (mapped > 0)
                        detailsByItem[mapped] = PrestashopJson.Parse(detail.Json);
                }
            }

            // Only the first shipment of an order receives shipment items. It must be the first
            // one created in this call, and the order must have no shipments in the database.
            // Other carriers produce shipments without items.
            bool isFirst = created == 0 && (await _shipmentService.GetShipmentsByOrderIdAsync(order.Id)) is { Count: 0 };
            // Uses the carrier's name from the shop metadata, or the raw id_carrier text when the
            // shop or the carrier is unknown.
            string carrierName = context.Shop != null && context.Shop.Carriers.TryGetValue(PrestashopJson.Long(orderCarrier, "id_carrier") ?? 0, out PsCarrier carrier) ? carrier.Name : PrestashopJson.Str(orderCarrier, "id_carrier");
            // The tracking number is cut to 400 characters. The shipped date takes the status date
            // first and the carrier's date_add second. The delivery date is set only for delivered
            // orders. When there is more than one carrier, the admin comment records the carrier
            // count.
            var shipment = new Shipment { OrderId = order.Id, TrackingNumber = CommonHelper.EnsureMaximumLength(trackingNumber, 400),
                TotalWeight = await GetShipmentWeightAsync(context, orderCarrier),
                ShippedDateUtc = status.Shipped ? (status.ShippedDateUtc ?? context.PsDate(orderCarrier, "date_add")) : null,
                DeliveryDateUtc = status.Delivered ? status.DeliveredDateUtc : null,
                AdminComment = $"Migrated PrestaShop shipping #{PrestashopId.NumericId(row.PrestashopId).ToString(CultureInfo.InvariantCulture)}; carrier: {carrierName}; reference: {PrestashopJson.Str(orderCarrier, "shipping_number")}" + (carriers.Count > 1 ? $"; additional carriers: {carriers.Count}" : ""),
                CreatedOnUtc = context.PsDate(orderCarrier, "date_add") ?? order.CreatedOnUtc };
            await _shipmentService.InsertShipmentAsync(shipment);
            if (isFirst)
                foreach (OrderItem item in orderItems)
                {
                    // A default JsonElement has ValueKind Undefined, so an item with no mapped
                    // detail takes item.Quantity on the next line.
                    JsonElement detail = detailsByItem.TryGetValue(item.Id, out JsonElement d) ? d : default;
                    // The quantity is ordered minus refunded minus returned. For example, 5
                    // ordered, 1 refunded and 2 returned gives 2. A missing product_quantity falls
                    // back to item.Quantity.
                    int qty = detail.ValueKind == JsonValueKind.Object ? ((PrestashopJson.Int(detail, "product_quantity") ?? item.Quantity) - (PrestashopJson.Int(detail, "product_quantity_refunded") ?? 0) - (PrestashopJson.Int(detail, "product_quantity_return") ?? 0)) : item.Quantity;
                    // Lines fully refunded or returned (zero or below) get no shipment item.
                    if (qty > 0)
                        await _shipmentService.InsertShipmentItemAsync(new ShipmentItem { ShipmentId = shipment.Id, OrderItemId = item.Id, Quantity = qty, WarehouseId = 0 });
                }
            // The tracking number is stored as the handle and the order as the parent, which the
            // rerun check relies on.
            await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.OrderCarrier, row.PrestashopId, nameof(Shipment), shipment.Id, context.Run.Id, createdByPlugin: true, handle: trackingNumber, parentNopEntityId: order.Id);
            created++;
        }
        return created;
    }

    protected async Task SaveDiscountUsageAsync(MigrationContext context, Order order, JsonElement json)
    {
        if (!context.Settings.RecordDiscountUsage)
            return;
        string orderId = PrestashopId.For(PrestashopEntityType.Order, PrestashopJson.Id(json));
        // Holds the nop discount ids already handled for this order, so the same discount is never
        // recorded twice in one call.
        var used = new HashSet<int>();
        foreach (JsonElement cartRule in GetChildren(orderId, PrestashopEntityType.OrderCartRule))
        {
            string ruleId = PrestashopId.For(PrestashopEntityType.CartRule, PrestashopJson.Long(cartRule, "id_cart_rule") ?? 0);
            // Each cart rule is looked up under its own id and under a ":shipping" variant; either
            // one may map to a nop discount.
            foreach (string id in new[] { ruleId, ruleId + ":shipping" })
            {
                int discountId = await _services.MapService.GetNopIdAsync(context.StoreId, id);
                // Skips when there is no mapping, when the discount was already handled here, or
                // when the discount no longer exists. The id is added to used before the existence
                // check.
                if (discountId == 0 || !used.Add(discountId) || await _discountService.GetDiscountByIdAsync(discountId) == null)
                    continue;
                // Checks for an existing usage record for this discount and order, so reruns
                // insert no duplicate.
                var history = await _discountService.GetAllDiscountUsageHistoryAsync(discountId, orderId: order.Id, pageSize: 1);
                if (!history.Any())
                    await _discountService.InsertDiscountUsageHistoryAsync(new DiscountUsageHistory { DiscountId = discountId, OrderId = order.Id, CreatedOnUtc = order.CreatedOnUtc });
            }
        }
    }

    protected async Task<LoadResult> UpdateOrderAsync(MigrationContext context, Order order, MigrationStaging row, JsonElement json, string hash)
    {
        // Snapshot of the three statuses as one string; it is compared after the update to detect
        // a change.
        string oldStatus = $"{order.OrderStatus}/{order.PaymentStatus}/{order.ShippingStatus}";
        // The last argument is true unless the order is marked as not requiring shipping.
        PsOrderStatus status = await SetStatusesAsync(context, order, json, order.ShippingStatus != ShippingStatus.ShippingNotRequired);
        // The statuses are set before shipments are built, because SaveShipmentsAsync reads
        // order.ShippingStatus.
        await _orderService.UpdateOrderAsync(order);
        int shipments = await SaveShipmentsAsync(context, order, json, status);
        int messages = await SaveMessagesAsync(context, order, json);
        string newStatus = $"{order.OrderStatus}/{order.PaymentStatus}/{order.ShippingStatus}";
        // A summary note is written only when order notes are enabled and either the statuses
        // changed or shipments were added. New messages alone do not trigger it.
        if (context.Settings.ImportOrderNotes && (oldStatus != newStatus || shipments > 0))
        {
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = "Order updated from PrestaShop, status: " + status.Name + (shipments > 0 ? $"; {shipments} new shipments" : "") + (messages > 0 ? $"; {messages} new messages" : ""),
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        // Summary data stored on the map entry. The total prefers total_paid_tax_incl and falls
        // back to total_paid.
        var data = new JsonObject
        {
            ["reference"] = PrestashopJson.Str(json, "reference"),
            ["state"] = PrestashopJson.Long(json, "current_state"),
            ["valid"] = PrestashopJson.Bool(json, "valid", false),
            ["total"] = PrestashopJson.Dec(json, "total_paid_tax_incl") ?? PrestashopJson.Dec(json, "total_paid")
        };
        // Rewrites the order's map entry with this run, the reference, the PrestaShop date_upd,
        // the row hash and the summary JSON.
        await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.Order, row.PrestashopId, nameof(Order), order.Id, context.Run.Id, true, PrestashopJson.Str(json, "reference"), 0, context.PsDate(json, "date_upd"), hash, data.ToJsonString());
        return LoadResult.Updated(order.Id);
    }
}
