/*
 * Turns one page of PrestaShop order JSON into staging rows: one row per order that passes the
 * date filter, followed by rows for each child resource tied back to the staged id of its parent.
 * Most child types go through ExtractChildrenAsync with the page's order ids. Payments and
 * addresses are fetched in one call each and matched to orders here, so a payment or address
 * shared by several orders is staged once per order. Settings decide whether slips, customer
 * threads and messages are read at all.
 */
using System.Globalization;
using System.Text.Json;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Order tree extraction: the order header rows, then their details, histories, carriers,
/// cart rules and slips read per parent; order payments ride ONE read of the whole page's
/// references; customer threads, their messages and order messages; and the order addresses.
/// Resources the webservice denies are warned about and skipped.
/// </summary>
public partial class OrderMigrator : EntityMigratorBase
{
    /// <summary>
    /// Returns the rows of the filtered orders first, each indexed by its position in the filtered
    /// list, then the child rows.
    /// </summary>
    protected async Task<IList<MigrationStaging>> FlattenPageAsync(MigrationContext context, IList<JsonElement> items)
    {
        var settings = context.Settings;

        // Orders without date_add or outside the date filter are dropped, and one warning is
        // raised under a fixed key.
        var orders = items.Where(order => IsInDates(context, order)).ToList();
        if (orders.Count < items.Count)
        {
            await WarnOnceAsync(context, "OrderMigrator.AddOn",
                "The order list page contained order(s) without 'date_add' or outside the date filter.");
        }

        var rows = orders.Select((item, index) => NewRow(context, PrestashopEntityType.Order, PrestashopId.For("orders", PrestashopJson.Id(item)), index: index, raw: item.GetRawText())).ToList();
        // An empty page returns at once, so no child query runs with an empty id list.
        if (!orders.Any())
        {
            return rows;
        }

        var ids = orders.Select(order => PrestashopJson.Id(order).ToString(CultureInfo.InvariantCulture)).ToList();

        // Order details pass an extra selector that caps each detail id at int.MaxValue before
        // casting it to int.
        rows.AddRange(await ExtractChildrenAsync(context, "order_details", "id_order", ids, PrestashopEntityType.OrderDetail, ParentDomainPrestashopId,
            "id_order_detail", null, detail => (int)Math.Min(PrestashopJson.Id(detail), int.MaxValue)));
        rows.AddRange(await ExtractChildrenAsync(context, "order_histories", "id_order", ids, PrestashopEntityType.OrderHistory, ParentDomainPrestashopId, "id_order_history"));
        rows.AddRange(await ExtractChildrenAsync(context, "order_carriers", "id_order", ids, PrestashopEntityType.OrderCarrier, ParentDomainPrestashopId, "id_order_carrier"));
        rows.AddRange(await ExtractChildrenAsync(context, "order_cart_rules", "id_order", ids, PrestashopEntityType.OrderCartRule, ParentDomainPrestashopId, "id_order_cart_rule"));
        // Slips are read when either refunds or order notes are imported.
        if (settings.ImportOrderSlipsAsRefunds || settings.ImportOrderNotes)
        {
            rows.AddRange(await ExtractChildrenAsync(context, "order_slips", "id_order", ids, PrestashopEntityType.OrderSlip, ParentDomainPrestashopId, "id_order_slip"));
        }

        // References are trimmed, empty ones are dropped and duplicates are removed before the
        // single order_payments query.
        var references = orders.Select(order => PrestashopJson.Str(order, "reference")?.Trim()).Where(reference => !string.IsNullOrEmpty(reference)).Distinct().ToList();
        if (references.Any() && await CanReadAsync(context, "order_payments", "order payment rows"))
        {
            try
            {
                var payments = await _services.Source.GetByParentAsync(settings, "order_payments", "order_reference", references, null, context.CancellationToken);
                foreach (var payment in payments)
                {
                    var paymentReference = PrestashopJson.Str(payment, "order_reference")?.Trim();
                    // Payments match orders by trimmed reference, ignoring case. Each matching
                    // order gets its own payment row parented to that order.
                    foreach (var order in orders.Where(order => string.Equals(PrestashopJson.Str(order, "reference")?.Trim(), paymentReference, StringComparison.OrdinalIgnoreCase)))
                    {
                        rows.Add(NewRow(context, PrestashopEntityType.OrderPayment, PrestashopId.For("order_payments", PrestashopJson.Id(payment)), PrestashopId.For("orders", PrestashopJson.Id(order)), raw: payment.GetRawText()));
                    }
                }
            }
            catch (PrestashopApiException exception) when (exception.IsForbidden)
            {
                // A forbidden response removes the resource from the shop's granted list and warns
                // once. Rows already collected are kept, and the page continues.
                context.Shop?.GrantedResources.Remove("order_payments");
                await WarnOnceAsync(context, "OrderMigrator.OrderPayments", "Order payments were not imported — the webservice denied order_payments: " + exception.Message);
            }
        }

        // Customer threads are read per order. Their order_messages are then read by thread id and
        // parented to the thread, while customer_messages are read per order.
        if (settings.ImportCustomerMessagesAsOrderNotes)
        {
            var threads = await ExtractChildrenAsync(context, "customer_threads", "id_order", ids, PrestashopEntityType.CustomerThread, ParentDomainPrestashopId, "id_customer_thread");
            rows.AddRange(threads);
            if (threads.Any())
            {
                rows.AddRange(await ExtractChildrenAsync(context, "order_messages", "id_customer_thread", threads.Select(thread => PrestashopId.NumericId(thread.PrestashopId).ToString(CultureInfo.InvariantCulture)), PrestashopEntityType.CustomerMessage, message => PrestashopId.For("customer_threads", PrestashopJson.Long(message, "id_customer_thread") ?? 0), "id_customer_thread"));
            }
            rows.AddRange(await ExtractChildrenAsync(context, "customer_messages", "id_order", ids, PrestashopEntityType.CustomerMessage, ParentDomainPrestashopId, "id_customer_message"));
        }

        // The delivery and invoice address ids of all orders, excluding missing or zero ids, are
        // fetched in one call.
        var addressIds = orders.SelectMany(order => new[] { PrestashopJson.Long(order, "id_address_delivery") ?? 0, PrestashopJson.Long(order, "id_address_invoice") ?? 0 }).Where(id => id > 0).Distinct().ToList();
        if (addressIds.Any() && await CanReadAsync(context, "addresses", "order addresses"))
        {
            try
            {
                var addresses = (await _services.Source.GetByIdsAsync(settings, "addresses", addressIds, context.CancellationToken)).GroupBy(address => PrestashopJson.Id(address)).ToDictionary(group => group.Key, group => group.First());
                foreach (var order in orders)
                {
                    // An order whose delivery and invoice ids are equal gets one address row. An
                    // id the source did not return adds no row.
                    foreach (var addressId in new[] { PrestashopJson.Long(order, "id_address_delivery") ?? 0, PrestashopJson.Long(order, "id_address_invoice") ?? 0 }.Where(id => id > 0).Distinct())
                    {
                        if (addresses.TryGetValue(addressId, out var address))
                        {
                            rows.Add(NewRow(context, PrestashopEntityType.Address, PrestashopId.For("addresses", addressId), PrestashopId.For("orders", PrestashopJson.Id(order)), raw: address.GetRawText()));
                        }
                    }
                }
            }
            catch (PrestashopApiException exception) when (exception.IsForbidden)
            {
                context.Shop?.GrantedResources.Remove("addresses");
                await WarnOnceAsync(context, "OrderMigrator.AddressIds", "Order rows lose their addresses — the webservice denied addresses: " + exception.Message);
            }
        }

        return rows;
    }

    /// <summary>
    /// Gets the staged id of the order a child row belongs to.
    /// </summary>
    /// <param name="child">The child row.</param>
    protected static string ParentDomainPrestashopId(JsonElement child) =>
        PrestashopId.For(PrestashopEntityType.Order, PrestashopJson.Long(child, "id_order") ?? 0);
}
