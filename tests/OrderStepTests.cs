/*
 * Runs only the Orders migration step against a PrestashopStandIn process and checks the
 * nopCommerce orders it creates. The shared RunAsync writes the shop URL, webservice key and any
 * test-specific setting changes into the stored settings before starting the run. Each test
 * therefore configures, runs and then reads rows back through the host. The tests cover the
 * imported fields, status mapping, date and cancelled filters, products created for order lines,
 * and a second run against changed shop data.
 */
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Tests;

/// <summary>
/// The Orders step run alone (with the Shop step) against the stand-in's data file: products and
/// customers are not imported, so order lines get placeholder products and orders guest customers.
/// </summary>
public class OrderStepTests
{
    #region Utilities

    /// <summary>
    /// Settings are saved before host.RunAsync starts, so the run reads the configured values;
    /// configure may be null when the defaults are wanted. The run is returned whatever its status,
    /// and callers assert on it themselves.
    /// </summary>
    public static async Task<MigrationRun> RunAsync(TestHost host, PrestashopStandIn shop, Action<PrestashopMigrationSettings> configure, params MigrationStepType[] steps)
    {
        await host.WithScopeAsync(async provider =>
        {
            var settingService = provider.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<PrestashopMigrationSettings>();
            settings.StoreUrl = shop.BaseUrl;
            settings.WebserviceKey = shop.Key;
            configure?.Invoke(settings);
            await settingService.SaveSettingAsync(settings);
            // The scope callback must return a value, so 0 is returned and ignored.
            return 0;
        });

        return await host.RunAsync(steps, shop.BaseUrl);
    }

    /// <summary>
    /// Single throws if the run has no Orders step or more than one.
    /// </summary>
    private static async Task<MigrationStep> OrdersStepAsync(TestHost host, int runId) =>
        (await host.RowsAsync<MigrationStep>()).Single(step => step.RunId == runId && step.StepType == MigrationStepType.Orders);

    #endregion

    [Fact]
    public async Task OrdersStepImportsEveryOrderWithItsItemsAddressesNotesMessagesAndShipments()
    {
        await using var shop = await PrestashopStandIn.StartAsync();
        await using var host = await TestHost.StartAsync();

        var run = await RunAsync(host, shop, null, MigrationStepType.Orders);

        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        var step = await OrdersStepAsync(host, run.Id);
        // All five orders in the data file are read and imported with no failure.
        Assert.Equal((5, 5, 0), (step.Extracted, step.Succeeded, step.Failed));

        var orders = (await host.RowsAsync<Order>()).OrderBy(order => order.Id).ToList();
        Assert.Equal(new[] { "XKBKNABJK", "OHSATSERP", "FFATNOMMJ", "KHWLILZLL", "WKNQRZPXA" }, orders.Select(order => order.CustomOrderNumber));
        var first = orders[0];
        // TaxRates lists each rate with its tax amount as rate:amount; pairs, and here there is
        // one pair.
        Assert.Equal((71.76m, 6m, "20:12.96;"), (first.OrderTotal, first.OrderShippingInclTax, first.TaxRates));
        Assert.Equal(new DateTime(2024, 1, 5, 9, 0, 0), first.CreatedOnUtc);
        Assert.True(first.BillingAddressId > 0 && first.ShippingAddressId > 0);
        // The fifth order keeps its customer currency code and rate next to its total.
        Assert.Equal(("USD", 1.12m, 102m), (orders[4].CustomerCurrencyCode, orders[4].CurrencyRate, orders[4].OrderTotal));

        // orders 1 and 3 share John Smith's guest, found by his email
        Assert.Equal(orders[0].CustomerId, orders[2].CustomerId);
        // Order 2 must not reuse that guest customer.
        Assert.NotEqual(orders[0].CustomerId, orders[1].CustomerId);

        var items = await host.RowsAsync<OrderItem>();
        Assert.Equal(6, items.Count);
        // The first order has one line of two units at 29.9 excluding tax and 35.88 including it,
        // which is 29.9 x 1.2.
        Assert.Equal((2, 35.88m, 29.9m), items.Where(item => item.OrderId == first.Id).Select(item => (item.Quantity, item.UnitPriceInclTax, item.UnitPriceExclTax)).Single());

        var notes = (await host.RowsAsync<OrderNote>()).Where(note => note.OrderId == first.Id).Select(note => note.Note).ToList();
        // Order history, payments, cart rules and the customer and shop messages each land in an
        // order note, told apart by its prefix or text.
        Assert.Contains(notes, note => note.StartsWith("Status history:") && note.Contains("Payment accepted"));
        Assert.Contains(notes, note => note.StartsWith("Payments:") && note.Contains("WIRE-2024-0105"));
        Assert.Contains(notes, note => note.StartsWith("Cart rules: Free shipping over 50 EUR"));
        Assert.Contains(notes, note => note.Contains("Could you gift-wrap the cushion covers?"));
        Assert.Contains(notes, note => note.Contains("Gift wrapping added."));
        Assert.Contains((await host.RowsAsync<OrderNote>()).Where(note => note.OrderId == orders[1].Id), note => note.Note.StartsWith("Refunds / slips:"));

        var shipments = await host.RowsAsync<Shipment>();
        // Only orders 1, 2 and 5 get shipments; sorting the ids makes the comparison independent
        // of insertion order.
        Assert.Equal(new[] { orders[0].Id, orders[1].Id, orders[4].Id }, shipments.Select(shipment => shipment.OrderId).OrderBy(id => id));
        Assert.Equal("6A12345678901", shipments.Single(shipment => shipment.OrderId == first.Id).TrackingNumber);
        // the refunded candle of order 2 never shipped
        Assert.Equal(3, (await host.RowsAsync<ShipmentItem>()).Count);
    }

    [Fact]
    public async Task OrderStatusesFollowTheOrderStatesAndSlips()
    {
        await using var shop = await PrestashopStandIn.StartAsync();
        await using var host = await TestHost.StartAsync();

        await RunAsync(host, shop, null, MigrationStepType.Orders);

        var statuses = (await host.RowsAsync<Order>()).OrderBy(order => order.Id)
            .Select(order => (order.OrderStatus, order.PaymentStatus, order.ShippingStatus, order.RefundedAmount)).ToList();
        // Each tuple is order status, payment status, shipping status and refunded amount, taken
        // by order id. The second order is partly refunded for 15, the third fully for 60, and the
        // fourth is cancelled with its payment voided.
        Assert.Equal((OrderStatus.Complete, PaymentStatus.Paid, ShippingStatus.Delivered, 0m), statuses[0]);
        Assert.Equal((OrderStatus.Processing, PaymentStatus.PartiallyRefunded, ShippingStatus.Shipped, 15m), statuses[1]);
        Assert.Equal((OrderStatus.Processing, PaymentStatus.Refunded, ShippingStatus.NotYetShipped, 60m), statuses[2]);
        Assert.Equal((OrderStatus.Cancelled, PaymentStatus.Voided, ShippingStatus.NotYetShipped, 0m), statuses[3]);
    }

    [Fact]
    public async Task OrdersOutsideTheDatesAreNotReadAndCancelledOrdersAreSkippedWhenNotWanted()
    {
        await using var shop = await PrestashopStandIn.StartAsync();
        await using var host = await TestHost.StartAsync();

        // The date window and the cancelled switch are stored through the configure callback
        // before the run starts.
        var run = await RunAsync(host, shop, settings =>
        {
            settings.OrdersFromDateUtc = new DateTime(2024, 1, 1);
            settings.OrdersToDateUtc = new DateTime(2024, 12, 31);
            settings.ImportCancelledOrders = false;
        }, MigrationStepType.Orders);

        var step = await OrdersStepAsync(host, run.Id);
        // One order falls outside 2024 and is never extracted, which leaves four. The cancelled
        // one among them is staged as skipped, so three are imported.
        Assert.Equal((4, 3, 1), (step.Extracted, step.Succeeded, step.Skipped));
        Assert.Equal(new[] { "XKBKNABJK", "OHSATSERP", "FFATNOMMJ" }, (await host.RowsAsync<Order>()).OrderBy(order => order.Id).Select(order => order.CustomOrderNumber));
        var skipped = (await host.RowsAsync<MigrationStaging>()).Single(row => row.Status == StagingStatus.Skipped);
        // The skipped staging row keeps the PrestaShop id, with the error key stored as its Error.
        Assert.Equal(("orders/4", "BRIVIREN.Order.SkippedCancelled"), (skipped.PrestashopId, skipped.Error));
    }

    [Fact]
    public async Task LinesOfProductsNotImportedGetOneUnpublishedPlaceholderPerReference()
    {
        await using var shop = await PrestashopStandIn.StartAsync();
        await using var host = await TestHost.StartAsync();

        await RunAsync(host, shop, null, MigrationStepType.Orders);

        var products = await host.RowsAsync<Product>();
        // Products are not imported in this run, so each order-line reference gets one product
        // whose SKU is deleted-product- followed by that reference.
        Assert.Equal(new[] { "deleted-product-CANDLE-SOY", "deleted-product-CUSH-LIN-S-SAND", "deleted-product-LAMP-BRASS", "deleted-product-VASE-CER" },
            products.Select(product => product.Sku).OrderBy(sku => sku));
        Assert.All(products, product => Assert.False(product.Published));
        var vase = products.Single(product => product.Sku == "deleted-product-VASE-CER");
        // Two lines point at the single VASE-CER product, so a reference's product is created once
        // and then reused.
        Assert.Equal(2, (await host.RowsAsync<OrderItem>()).Count(item => item.ProductId == vase.Id));
    }

    [Fact]
    public async Task SecondRunUpdatesStatusesAndRefundsOfChangedOrdersAlone()
    {
        await using var host = await TestHost.StartAsync();
        // The first shop is stopped after the first run; the same host then runs again against a
        // second process serving the changed data.
        await using (var shop = await PrestashopStandIn.StartAsync())
            await RunAsync(host, shop, null, MigrationStepType.Orders);

        // order 2 is delivered and gets a second slip
        var data = PrestashopStandIn.ReadDataFile();
        var resources = data["resources"];
        var order = resources["orders"].AsArray().Single(row => (int)row["id"] == 2);
        // Order 2 moves to state 5, with a new date_upd and a matching history row.
        order["current_state"] = "5";
        order["date_upd"] = "2024-03-01 10:00:00";
        resources["order_histories"].AsArray().Add(new JsonObject { ["id"] = 99, ["id_order_state"] = "5", ["id_order"] = "2", ["id_employee"] = "0", ["date_add"] = "2024-03-01 10:00:00" });
        // The new slip is a copy of slip 1 with id 3 and amount 12, so the refunds on order 2 add
        // up to 15 + 12 = 27.
        var slip = resources["order_slips"].AsArray().Single(row => (int)row["id"] == 1).DeepClone();
        slip["id"] = 3;
        slip["amount"] = "12.000000";
        resources["order_slips"].AsArray().Add(slip);

        await using var changed = await PrestashopStandIn.StartAsync(data);
        var run = await RunAsync(host, changed, null, MigrationStepType.Orders);

        var step = await OrdersStepAsync(host, run.Id);
        // No order is created: only order 2 is updated, and the other four are skipped.
        Assert.Equal((0, 1, 4), (step.Succeeded, step.Updated, step.Skipped));
        var orders = (await host.RowsAsync<Order>()).OrderBy(row => row.Id).ToList();
        Assert.Equal(5, orders.Count);
        Assert.Equal((OrderStatus.Complete, PaymentStatus.PartiallyRefunded, ShippingStatus.Delivered, 27m),
            (orders[1].OrderStatus, orders[1].PaymentStatus, orders[1].ShippingStatus, orders[1].RefundedAmount));
        // Order 3 is untouched and keeps its refund of 60.
        Assert.Equal(60m, orders[2].RefundedAmount);
    }
}
