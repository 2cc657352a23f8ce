/*
 * Builds the text notes that describe a PrestaShop order. The header of order-level fields is
 * always added first. Separate notes follow for the gift message, currency kept as is, status
 * history, payments, refunds and slips, cart rules, per-line remarks and total discounts, and each
 * appears only when it has content. Values come from the order JSON, its staged children read
 * through GetChildren, and the shop metadata in the context. Where that metadata is missing, raw
 * ids or codes are shown instead of names.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    /// <summary>
    /// Returns the notes in a fixed order: header, gift, currency, history, payments, slips, cart
    /// rules, lines, discounts.
    /// </summary>
    protected IList<string> BuildNotes(MigrationContext context, JsonElement json, IList<PreparedItem> items, bool currencyAsIs)
    {
        var shop = context.Shop;
        var orderId = PrestashopId.For(PrestashopEntityType.Order, PrestashopJson.Id(json));

        // Takes the ISO code of the order's own currency when the shop knows it. Otherwise it uses
        // the shop's default code, or null when there is no shop metadata.
        var currencyCode = shop != null && shop.Currencies.TryGetValue(PrestashopJson.Int(json, "id_currency") ?? 0, out var payCurrency)
            ? payCurrency.IsoCode
            : shop?.CurrencyCode;

        var notes = new List<string>();

        var header = new StringBuilder($"Header: Import From Prestashop (Order reference: {PrestashopJson.Str(json, "reference")}, Id:{PrestashopJson.Id(json).ToString(CultureInfo.InvariantCulture)}).");

        // Appends a "label: value" line only for non-blank values, so absent fields leave no empty
        // labels.
        void line(string label, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                header.Append($"{Environment.NewLine}{label}: {value}");
        }

        // A missing amount is formatted as 0 in the order currency.
        string FormatMoney(decimal? amount) => MoneyHelper.Format(amount ?? 0, currencyCode);

        // Falls back to the numeric state id when the shop or the state is unknown.
        string StateName(long stateId) => shop != null && shop.OrderStates.TryGetValue(stateId, out var state)
            ? state.Name
            : stateId.ToString(CultureInfo.InvariantCulture);

        line("payment", PrestashopJson.Str(json, "payment"));
        line("message", PrestashopJson.Str(json, "message"));

        line("Carrier", shop != null && shop.Carriers.TryGetValue(PrestashopJson.Long(json, "id_carrier") ?? 0, out var carrier)
            ? carrier.Name
            : PrestashopJson.Str(json, "id_carrier"));

        line("Payment Module", PrestashopJson.Str(json, "module"));
        line("Shipping Number", PrestashopJson.Str(json, "shipping_number"));

        // Gift is always written, since "No" is not blank. Recycled and return packaging appear
        // only when true.
        line("gift", PrestashopJson.Bool(json, "gift") ? "Yes" : "No");
        line("Recycled Package", PrestashopJson.Bool(json, "recyclable") ? "Yes" : null);
        line("Return Package", PrestashopJson.Bool(json, "is_return") ? "Yes" : null);

        line("Delivery Number", PrestashopJson.Str(json, "delivery_number"));
        line("Delivery Date", PrestashopJson.Str(json, "delivery_date"));
        line("Invoice Number", PrestashopJson.Str(json, "invoice_number"));
        line("Invoice Date", PrestashopJson.Str(json, "invoice_date"));
        line("Total Paid", PrestashopJson.Str(json, "total_paid"));
        line("Total Shipping", PrestashopJson.Str(json, "total_shipping"));
        line("Conversion Rate", PrestashopJson.Str(json, "conversion_rate"));
        line("Conversion Currency", currencyCode);

        notes.Add(header.ToString());

        if (!string.IsNullOrWhiteSpace(PrestashopJson.Str(json, "gift_message")))
            notes.Add("[Gift wrap message] " + PrestashopJson.Str(json, "gift_message")!.Trim());

        if (currencyAsIs)
            notes.Add($"[Currency] Prestashop stored this order in {shop?.CurrencyCode}; amounts kept as is.");

        // History is sorted by date_add, oldest first. Entries whose date is missing or unreadable
        // sort first because they take DateTime.MinValue.
        var history = GetChildren(orderId, PrestashopEntityType.OrderHistory)
            .OrderBy(h => context.PsDate(h, "date_add") ?? DateTime.MinValue)
            .ToList();

        if (history.Any())
        {
            var historyNote = new StringBuilder("Status history:");

            foreach (var h in history)
            {
                // The employee tag is added only for a positive id_employee.
                var employee = PrestashopJson.Long(h, "id_employee").GetValueOrDefault() > 0
                    ? " [employee " + PrestashopJson.Str(h, "id_employee") + "]"
                    : string.Empty;

                // A missing id_order_state becomes 0 and is shown through StateName like any other
                // id.
                historyNote.Append($"{Environment.NewLine}- {PrestashopJson.Str(h, "date_add")}: {StateName(PrestashopJson.Long(h, "id_order_state").GetValueOrDefault())}{employee}");
            }

            notes.Add(historyNote.ToString());
        }

        var payments = GetChildren(orderId, PrestashopEntityType.OrderPayment);

        if (payments.Any())
        {
            var paymentNote = new StringBuilder("Payments:");

            foreach (var p in payments)
            {
                // Each payment uses its own currency when known and falls back to the order
                // currency.
                var code = shop != null && shop.Currencies.TryGetValue(PrestashopJson.Int(p, "id_currency") ?? 0, out var paymentCurrency)
                    ? paymentCurrency.IsoCode
                    : currencyCode;

                paymentNote.Append($"{Environment.NewLine}- {PrestashopJson.Str(p, "date_add")}: {PrestashopJson.Str(p, "payment_method")}: {MoneyHelper.Format(PrestashopJson.Dec(p, "amount") ?? 0, code)}");

                if (!string.IsNullOrWhiteSpace(PrestashopJson.Str(p, "card_number")))
                    paymentNote.Append($" Card ends {PrestashopJson.Str(p, "card_number")}");

                // The TXN part needs a transaction_id. It also prints card_brand, which may be
                // empty.
                if (!string.IsNullOrWhiteSpace(PrestashopJson.Str(p, "transaction_id")))
                    paymentNote.Append($" TXN {PrestashopJson.Str(p, "card_brand")}: {PrestashopJson.Str(p, "transaction_id")}");
            }

            notes.Add(paymentNote.ToString());
        }

        var slips = GetChildren(orderId, PrestashopEntityType.OrderSlip);

        if (slips.Any())
        {
            var slipNote = new StringBuilder("Refunds / slips:");

            foreach (var s in slips)
            {
                // Each slip detail becomes "<detail id> qty <n>", taking id_order_detail first and
                // order_detail_id second.
                var details = PrestashopJson.Assoc(s, "order_slip_detail").Select(detail =>
                    (PrestashopJson.Str(detail, "id_order_detail") ?? PrestashopJson.Str(detail, "order_detail_id")) + " qty " + PrestashopJson.Str(detail, "product_quantity")).ToList();

                // Slip amounts use the order currency. "to voucher" shows Yes when amount_choice
                // is true.
                slipNote.Append($"{Environment.NewLine}- {PrestashopJson.Str(s, "date_add")}: Amount {FormatMoney(PrestashopJson.Dec(s, "amount"))}, Products {FormatMoney(PrestashopJson.Dec(s, "total_products_tax_incl"))}, " +
                                $"Shipping {FormatMoney(PrestashopJson.Dec(s, "total_shipping_tax_incl"))} (to voucher: {(PrestashopJson.Bool(s, "amount_choice") ? "Yes" : "No")})" +
                                $": {PrestashopJson.Str(s, "order_slip_type")}" + (details.Any() ? ": " + string.Join(", ", details) : string.Empty));
            }

            notes.Add(slipNote.ToString());
        }

        var cartRules = GetChildren(orderId, PrestashopEntityType.OrderCartRule);

        if (cartRules.Any())
            notes.Add("Cart rules: " + string.Join("; ", cartRules.Select(r => $"{PrestashopJson.Str(r, "name")} ({PrestashopJson.Long(r, "id_cart_rule")})")));

        var lines = new List<string>();

        foreach (var item in items)
        {
            var parts = new List<string>();

            // Refunded and reinjected counts default to 0 when absent, so they add no remark.
            var refundedQty = PrestashopJson.Int(item.Detail, "product_quantity_refunded") ?? 0;
            var reinjected = PrestashopJson.Int(item.Detail, "product_quantity_reinjected") ?? 0;

            if (refundedQty > 0) parts.Add($"{refundedQty} refunded not returned to stock");
            if (reinjected > 0) parts.Add($"{reinjected} returned to stock");
            if (item.IsPlaceholder) parts.Add("[Product data partially unavailable at migration time]");

            var psReference = HtmlHelper.Code(PrestashopJson.Str(item.Detail, "product_reference"));

            if (!string.IsNullOrEmpty(psReference))
            {
                // The order-time reference is noted only when it differs, ignoring case, from the
                // combination SKU, or from the product SKU when there is no combination. For
                // example, "ABC-1" against "abc-1" adds nothing.
                if (!string.Equals(psReference, item.Combination?.Sku ?? item.Product.Sku, StringComparison.OrdinalIgnoreCase))
                    parts.Add($"Reference at order time: {psReference}");
            }

            var combinationId = PrestashopJson.Long(item.Detail, "product_attribute_id") ?? 0;

            if (combinationId > 0)
                parts.Add($"Combination: {PrestashopJson.Str(item.Detail, "product_attribute_id")}");

            // A line is listed only when it has at least one remark, and it is prefixed with the
            // ordered product name.
            if (parts.Any())
                lines.Add(PrestashopJson.Str(item.Detail, "product_name") + ": " + string.Join(", ", parts));
        }

        if (lines.Any())
            notes.Add("Lines: " + string.Join("; ", lines));

        // Added only when total_discounts is positive.
        if ((PrestashopJson.Dec(json, "total_discounts") ?? 0) > 0)
            notes.Add("Discounts note: " + FormatMoney(PrestashopJson.Dec(json, "total_discounts")) + " in total (invoice basis).");

        return notes;
    }
}
