/*
 * Turns a PrestaShop order's current state, state history, payment rows and credit slips into
 * nopCommerce payment, shipping and order statuses. GetOrderStatus builds a PsOrderStatus from the
 * current state id and the dated child rows. GetRefundedAmountAsync totals credit slips after
 * converting them to the order's primary currency. SetStatusesAsync combines both to set the
 * statuses, refunded amount, paid date and payment fields. It reads OrderTotal and CreatedOnUtc,
 * so those must already be set on the order before it is called.
 */
using System.Globalization;
using System.Text.Json;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    protected PsOrderStatus GetOrderStatus(MigrationContext context, JsonElement json)
    {
        var shop = context.Shop;
        // Uses one DELIVERED check for both the current state and each history row; with no shop
        // nothing counts as delivered.
        bool IsDeliveredStatus(long stateId) => shop?.IsOrderState(stateId, "DELIVERED") ?? false;
        var orderId = PrestashopId.For(PrestashopEntityType.Order, PrestashopJson.Id(json));
        // A missing current_state becomes 0, and if the shop cannot resolve that id, the status
        // name falls back to the digits of the id.
        var currentStateId = PrestashopJson.Long(json, "current_state") ?? 0L;
        var currentState = shop?.GetOrderState(currentStateId);
        // History is sorted oldest first, with undated rows treated as earliest, so each
        // FirstOrDefault below finds the first row that reached a given state.
        var histories = GetChildren(orderId, PrestashopEntityType.OrderHistory)
            .Select(history => (Date: context.PsDate(history, "date_add"), StateId: PrestashopJson.Long(history, "id_order_state") ?? 0L))
            .OrderBy(history => history.Date ?? DateTime.MinValue)
            .ToList();

        // Only the current state decides cancellation, either by the CANCELED state or by the
        // ErrorStateWord flag; history is not consulted.
        var cancelled = (shop?.IsOrderState(currentStateId, "CANCELED") ?? false) || OrderStateHasFlag(currentState, ErrorStateWord);
        // FirstOrDefault over a tuple list yields (null, 0) when nothing matches, so StateId > 0
        // is the test for a found history row.
        var paidHistory = histories.FirstOrDefault(history => shop?.GetOrderState(history.StateId)?.Paid == true);
        // Paid stays true once any history row was a paid state, even when the current state is
        // not.
        var paid = currentState?.Paid == true || paidHistory.StateId > 0L;
        var shippedHistory = histories.FirstOrDefault(history => shop?.GetOrderState(history.StateId)?.Shipped == true);
        var shipped = currentState?.Shipped == true || shippedHistory.StateId > 0L;
        var deliveredHistory = histories.FirstOrDefault(history => IsDeliveredStatus(history.StateId));
        var delivered = IsDeliveredStatus(currentStateId) || deliveredHistory.StateId > 0L;
        // Refunded, like chargeback, is judged on the current state alone.
        var refunded = (shop?.IsOrderState(currentStateId, "REFUND") ?? false) || OrderStateHasFlag(currentState, RefundStateWord);
        var chargeback = shop?.IsOrderState(currentStateId, "CHARGEBACK") ?? false;
        // The earliest dated payment row gives the payment date; undated rows are dropped, and the
        // result is null when none remain.
        var paymentDate = GetChildren(orderId, PrestashopEntityType.OrderPayment)
            .Select(payment => context.PsDate(payment, "date_add"))
            .Where(date => date is not null)
            .OrderBy(date => date)
            .FirstOrDefault();

        // Delivered implies shipped. The paid date prefers the first payment date, then the first
        // paid history date, and is null when unpaid. The shipped date falls back from the shipped
        // history date to the order's delivery_date, then to the delivered history date.
        return new PsOrderStatus(
            currentState?.Name ?? currentStateId.ToString(CultureInfo.InvariantCulture),
            cancelled,
            paid,
            shipped || delivered,
            delivered,
            chargeback,
            refunded,
            paid ? paymentDate ?? paidHistory.Date : null,
            shippedHistory.Date ?? context.PsDate(json, "delivery_date") ?? (delivered ? deliveredHistory.Date : null),
            delivered ? deliveredHistory.Date ?? context.PsDate(json, "delivery_date") : null);
    }

    /// <summary>
    /// Sums credit slips only when ImportOrderSlipsAsRefunds is set; otherwise the total stays 0
    /// unless the refund-state rule below applies.
    /// </summary>
    protected async Task<decimal> GetRefundedAmountAsync(MigrationContext context, JsonElement json, PsOrderStatus status, decimal orderTotal)
    {
        var refunded = 0m;
        if (context.Settings.ImportOrderSlipsAsRefunds)
        {
            var orderId = PrestashopId.For(PrestashopEntityType.Order, PrestashopJson.Id(json));
            foreach (var slip in GetChildren(orderId, PrestashopEntityType.OrderSlip))
            {
                var amount = PrestashopJson.Dec(slip, "amount") ?? 0m;
                // A slip with no positive amount is rebuilt from products tax incl plus shipping
                // tax incl when shipping_cost is true. For example, 40 plus 5 gives 45; with
                // shipping_cost false it gives 40.
                if (amount <= 0)
                    amount = (PrestashopJson.Dec(slip, "total_products_tax_incl") ?? 0m) + (PrestashopJson.Bool(slip, "shipping_cost") == true ? PrestashopJson.Dec(slip, "total_shipping_tax_incl") ?? 0m : 0m);

                // The slip row is passed for conversion when it carries id_order; otherwise the
                // order row is passed.
                refunded += await ToOrderPrimaryAsync(
                    context,
                    PrestashopJson.TryGet(slip, "id_order", out _) ? slip : json,
                    amount);
            }
        }
        // A refund state with no slip total, whether because slips are off, absent or zero, counts
        // the whole order total as refunded.
        if (status.RefundState && refunded == 0)
            refunded = orderTotal;

        return refunded;
    }

    protected async Task<PsOrderStatus> SetStatusesAsync(MigrationContext context, Order order, JsonElement json, bool requiresShipping)
    {
        var status = GetOrderStatus(context, json);
        order.RefundedAmount = await GetRefundedAmountAsync(context, json, status, order.OrderTotal);
        // The checks run in order, so refunds outrank everything. With OrderTotal 100, a refund of
        // 30 gives PartiallyRefunded and a refund of 100 gives Refunded. A cancelled, unpaid order
        // gives Voided, and a chargeback keeps even a paid order Pending.
        order.PaymentStatus = order.RefundedAmount > 0 && order.RefundedAmount >= order.OrderTotal
            ? PaymentStatus.Refunded
            : order.RefundedAmount > 0
                ? PaymentStatus.PartiallyRefunded
                : status.Cancelled && !status.Paid
                    ? PaymentStatus.Voided
                    : status.Chargeback
                        ? PaymentStatus.Pending
                        : status.Paid
                            ? PaymentStatus.Paid
                            : PaymentStatus.Pending;
        order.ShippingStatus = !requiresShipping
            ? ShippingStatus.ShippingNotRequired
            : status.Delivered
                ? ShippingStatus.Delivered
                : status.Shipped
                    ? ShippingStatus.Shipped
                    : ShippingStatus.NotYetShipped;
        // Cancellation wins. A paid order is Complete once delivered or when no shipping is
        // needed. Otherwise a paid order, or one whose valid field is true, is Processing.
        order.OrderStatus = status.Cancelled
            ? OrderStatus.Cancelled
            : status.Paid && (status.Delivered || !requiresShipping)
                ? OrderStatus.Complete
                : status.Paid || PrestashopJson.Bool(json, "valid") == true
                    ? OrderStatus.Processing
                    : OrderStatus.Pending;
        // Only paid or refunded orders get a paid date, falling back to CreatedOnUtc when
        // PsOrderStatus has none.
        order.PaidDateUtc = order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded or PaymentStatus.Refunded
            ? status.PaidDateUtc ?? order.CreatedOnUtc
            : null;

        // Takes the latest payment row by date_add, with undated rows sorted first so that any
        // dated row wins.
        var capturedPayment = GetChildren(PrestashopId.For(PrestashopEntityType.Order, PrestashopJson.Id(json)), PrestashopEntityType.OrderPayment)
            .OrderBy(item => context.PsDate(item, "date_add") ?? DateTime.MinValue)
            .LastOrDefault();
        // LastOrDefault on no rows yields a default JsonElement whose kind is Undefined, so this
        // check skips orders without payment rows.
        if (capturedPayment.ValueKind == JsonValueKind.Object)
        {
            var transactionId = PrestashopJson.Str(capturedPayment, "transaction_id")?.Trim();
            if (!string.IsNullOrEmpty(transactionId))
            {
                // The same trimmed transaction id, cut to 400 characters, fills both the
                // authorization and capture ids.
                order.AuthorizationTransactionId = CommonHelper.EnsureMaximumLength(transactionId, 400);
                order.CaptureTransactionId = CommonHelper.EnsureMaximumLength(transactionId, 400);
                order.CaptureTransactionResult = PrestashopJson.Str(capturedPayment, "payment_status");
            }
            var cardNumber = PrestashopJson.Str(capturedPayment, "card_number")?.Trim();
            // A card number is stored only in encrypted form; the field is set to empty when the
            // payment row has none.
            order.MaskedCreditCardNumber = string.IsNullOrEmpty(cardNumber) ? string.Empty : _encryptionService.EncryptText(cardNumber);
        }

        // The raw card fields are cleared on every call, whether or not a payment row exists.
        order.AllowStoringCreditCardNumber = false;
        order.CardType = string.Empty;
        order.CardName = string.Empty;
        order.CardNumber = string.Empty;
        order.CardCvv2 = string.Empty;
        order.CardExpirationMonth = string.Empty;
        order.CardExpirationYear = string.Empty;
        return status;
    }
}
