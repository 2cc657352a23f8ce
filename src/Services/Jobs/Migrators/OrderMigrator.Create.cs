/*
 * Builds and saves a nopCommerce order header from one staged PrestaShop order row, the prepared
 * order lines and the order's staged address children. It saves the billing address first, and
 * also the shipping address when shipping is required. It then derives the tax display type, a
 * per-rate tax summary, currency data, shipping and payment names and checkout notes, fills the
 * Order, sets its statuses, settles a custom order number, inserts it and records the order
 * mapping. Money values pass through ToOrderPrimaryAsync with the order JSON, so every amount is
 * converted the same way. The order lines are not inserted here; the caller inserts them against
 * the returned order.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    /// <summary>
    /// Returns the inserted order together with the status from SetStatusesAsync. The items are
    /// read only to build the tax summary, and name is used only in the duplicate-number warning.
    /// </summary>
    private async Task<(Order Order, PsOrderStatus Status)> CreateOrderAsync(MigrationContext context,
    MigrationStaging row, JsonElement json, bool requiresShipping, IList<PreparedItem> items,
    string reference, string name)
    {
        var settings=context.Settings;

        var shop=context.Shop;

        var psOrderId=PrestashopJson.Id(json);

        // Address children staged under this order, keyed by PrestaShop id; duplicate ids keep
        // their first row, so ToDictionary cannot throw.
        var addresses=GetChildren(row.PrestashopId, PrestashopEntityType.Address)
            .GroupBy(address => PrestashopJson.Id(address)).ToDictionary(group => group.Key, group => group.First());
        // A missing invoice address id becomes 0. When no child has that id, the result is a
        // default JsonElement whose ValueKind is Undefined, and SaveAddressAsync then writes a
        // placeholder address.
        var address=addresses.GetValueOrDefault(PrestashopJson.Long(json, OrderNames.PS.COL.ID_ADDRESS_INVOICE) ?? 0);
        // The delivery address falls back to the invoice address when its id is missing or is not
        // among the staged children.
        var shippingAddress=addresses.TryGetValue(PrestashopJson.Long(json, OrderNames.PS.COL.ID_ADDRESS_DELIVERY) ?? 0, out var deliveryAddress) ? deliveryAddress : address;
        
        // The customer and the email are resolved before any address is saved, because
        // SaveAddressAsync needs both the customer's name and the email.
        var (customer,map, email)=await GetCustomerAsync(context, json, address);

        var billingAddress=await SaveAddressAsync(context, address, customer, email);

        Address savedShippingAddress=null;
        // Orders that need no shipping get no shipping address, so ShippingAddressId stays null.
        if(requiresShipping)
        {
            var shippingFullAddress=shippingAddress.ValueKind==JsonValueKind.Object?shippingAddress:address;
            savedShippingAddress=await SaveAddressAsync(context, shippingFullAddress, customer, email);
        }

        // Prices count as tax-inclusive unless the customer's mapped default group says otherwise;
        // the group id comes from the ExtraJson stored on the customer mapping.
        var taxDisplayType=TaxDisplayType.IncludingTax;

        if(map!=null && !string.IsNullOrEmpty(map.ExtraJson))
        {
            var extra=PrestashopJson.Parse(map.ExtraJson);
            var groupId=extra.ValueKind==JsonValueKind.Object ? PrestashopJson.Long(extra, OrderNames.PS.COL.ID_DEFAULT_GROUP) ?? 0L : 0L;
            // The group is consulted only when the extra JSON's show_prices flag is false or
            // absent. PriceDisplayMethod 0 means tax included, and any other value means tax
            // excluded.
            if(shop!=null && shop.Groups.TryGetValue(groupId, out var customerGroup) && !PrestashopJson.Bool(extra, "show_prices", false))
                taxDisplayType=customerGroup.PriceDisplayMethod==0 ? TaxDisplayType.IncludingTax : TaxDisplayType.ExcludingTax;
        }

        // Maps a tax rate in percent to the summed tax amount at that rate, converted for the
        // order.
        var taxRates = new Dictionary<decimal, decimal>();

        foreach(var item in items)
        {
    
            var unitPrice=PrestashopJson.Dec(item.Detail, OrderNames.PS.COL.UNIT_PRICE_TAX_INCL) ?? 0m;

            var quantity=PrestashopJson.Dec(item.Detail, OrderNames.PS.COL.PRODUCT_QUANTITY) ?? 0m;
            var lineIncl=PrestashopJson.Dec(item.Detail, OrderNames.PS.COL.TOTAL_PRICE_TAX_INCL) ?? 0m;

            var lineTax=lineIncl-(PrestashopJson.Dec(item.Detail, OrderNames.PS.COL.TOTAL_PRICE_TAX_EXCL) ?? 0m);

            // Lines with no quantity, with no positive tax, or with tax not below the line total
            // are skipped. The last guard keeps the tax-exclusive total, lineIncl - lineTax, above
            // zero for the division below.
            if(quantity==0m || lineTax<=0m || lineTax>=lineIncl) continue;

            // Rate from the two line totals: lineIncl 120 with lineTax 20 gives (120 / 100 - 1) *
            // 100 = 20.00. Rounding to two places lets lines taxed at the same rate share one key.
            var rate=Math.Round((lineIncl/(lineIncl-lineTax)-1m)*100m, 2);


    
            taxRates[rate]=taxRates.GetValueOrDefault(rate)+await ToOrderPrimaryAsync(context, json, lineTax);
        }

        // Shipping tax is the difference between the two shipping totals and joins the same
        // dictionary, so a shipping rate equal to a product rate adds to that entry.
        var shippingTax=(PrestashopJson.Dec(json, OrderNames.PS.COL.TOTAL_SHIPPING_TAX_INCL)??0m)-(PrestashopJson.Dec(json, OrderNames.PS.COL.TOTAL_SHIPPING_TAX_EXCL)??0m);
             if(shippingTax>0m){
                var shippingTaxRateValue=Math.Round(PrestashopJson.Dec(json, OrderNames.PS.COL.CARRIER_TAX_RATE)??0m, 2);
                var shippingExclTax=PrestashopJson.Dec(json, OrderNames.PS.COL.TOTAL_SHIPPING_TAX_EXCL)??0m;

                // When the carrier tax rate is missing or zero, it is derived from the amounts:
                // shipping tax 2 on 10 excluding tax gives 20.00.
                if(shippingTaxRateValue<=0m && shippingExclTax>0m)
                    shippingTaxRateValue=Math.Round(shippingTax/shippingExclTax*100m, 2);

                taxRates[shippingTaxRateValue]=taxRates.GetValueOrDefault(shippingTaxRateValue)+await ToOrderPrimaryAsync(context, json, shippingTax);
            }

        // Paid totals prefer the tax-specific columns. A missing tax-exclusive total falls back to
        // the inclusive one, which makes OrderTax zero.
        var totalPaidInclTax=PrestashopJson.Dec(json, OrderNames.PS.COL.TOTAL_PAID_TAX_INCL)??PrestashopJson.Dec(json, OrderNames.PS.COL.TOTAL_PAID)??0m;
        var totalPaidExclTax=PrestashopJson.Dec(json, OrderNames.PS.COL.TOTAL_PAID_TAX_EXCL)??totalPaidInclTax;

        var orderTotalPrimary=await ToOrderPrimaryAsync(context, json, totalPaidInclTax);
        var conversionRate=PrestashopJson.Dec(json, OrderNames.PS.COL.CONVERSION_RATE)??1m;
        var primaryRate=await ToPrimaryAsync(context, 1m);
        // CurrencyRate is the PrestaShop conversion rate divided by the value ToPrimaryAsync gives
        // for one unit, to eight places: 1.2 over 1 gives 1.2. A non-positive value on either side
        // yields 1.
        var currencyRate=conversionRate>0m && primaryRate>0m ? Math.Round(conversionRate/primaryRate, 8) : 1m;


        
        // Uses the currency code of the order's id_currency in the shop, else the shop's default
        // code; the Order falls back further to the primary store currency code.
        var currencyCode = shop?.Currencies.TryGetValue(PrestashopJson.Int(json, "id_currency") ?? 0, out var currency)==true ? currency.IsoCode : shop?.CurrencyCode;

            var shippingMethod = string.Empty;

            if(shop!=null && (PrestashopJson.Long(json, "id_carrier")??0L)>0L)
            {
                var carrierId=PrestashopJson.Long(json, "id_carrier")??0L;
                // The carrier is looked up by id first, then by ReferenceId. The method name is
                // the carrier name, with " - " and the delay appended when a delay is set.
                var carrier=shop.Carriers.TryGetValue(carrierId, out var shopCarrier) ? shopCarrier : shop.Carriers.Values.FirstOrDefault(item => item.ReferenceId==carrierId);
                if(carrier!=null)
                    shippingMethod=string.IsNullOrWhiteSpace(carrier.Delay) ? carrier.Name : $"{carrier.Name} - {carrier.Delay}";
            }

            var paymentMethodName = PrestashopJson.Str(json, OrderNames.PS.COL.PAYMENT)?.Trim();

            // PrestaShop identifiers and the original method names are kept as hidden custom
            // values and serialized into CustomValuesXml; null strings become empty.
            var customValues = new CustomValues
            {
            new(OrderNames.Migration.PRESTASHOP_ORDER_REFERENCE, reference??string.Empty, CustomValueDisplayLocation.Hidden),
            new(OrderNames.Migration.PRESTASHOP_ORDER_ID, psOrderId.ToString(System.Globalization.CultureInfo.InvariantCulture), CustomValueDisplayLocation.Hidden),
            new(OrderNames.Migration.PRESTASHOP_PAYMENT_REFERENCE, PrestashopJson.Str(json, OrderNames.PS.COL.REFERENCE)??string.Empty, CustomValueDisplayLocation.Hidden),
            new(OrderNames.Migration.ORIGINAL_PAYMENT_METHOD, paymentMethodName??string.Empty, CustomValueDisplayLocation.Hidden),
            new(OrderNames.Migration.ORIGINAL_SHIPPING_METHOD, shippingMethod, CustomValueDisplayLocation.Hidden),
            new(OrderNames.Migration.PRESTASHOP_CART_ID, PrestashopJson.Str(json, OrderNames.PS.COL.ID_CART)??string.Empty, CustomValueDisplayLocation.Hidden),
            new(OrderNames.Migration.PRESTASHOP_REF, PrestashopJson.Str(json, OrderNames.PS.COL.ORDER_REFERENCE)??string.Empty, CustomValueDisplayLocation.Hidden),
        };

        // Notes hold a gift marker, followed on a new line by the HTML-encoded gift message when
        // one exists, and a recyclable marker. The notes are joined by blank lines.
        var checkoutNotes = new List<string>();
        if(PrestashopJson.Bool(json, OrderNames.PS.COL.GIFT, false))
            checkoutNotes.Add($"{OrderNames.PS.Notes.GIFT_MESSAGE}{(string.IsNullOrWhiteSpace(PrestashopJson.Str(json, OrderNames.PS.COL.GIFT_MESSAGE)) ? string.Empty : $"\n{HtmlHelper.Encode(PrestashopJson.Str(json, OrderNames.PS.COL.GIFT_MESSAGE))}")}");
        if(PrestashopJson.Bool(json, OrderNames.PS.COL.RECYCLABLE, false))
            checkoutNotes.Add(OrderNames.PS.Notes.RECYCLABLE);

        // Discount and shipping amounts fall back to the untaxed PrestaShop totals when the
        // tax-specific columns are missing. The wrapping totals fill the payment method fee
        // fields. TaxRates is written sorted by rate as invariant "rate:amount;" pairs, e.g.
        // 5.5:1.1;20:4;. The payment system name gets the module prefix only when the setting is
        // on and a payment name exists. CreatedOnUtc is date_add, or the current UTC time when
        // date_add is missing.
        var order = new Order
        {
        OrderGuid=Guid.NewGuid(),
        StoreId=context.StoreId,
        CustomerId=customer.Id,
        BillingAddressId=billingAddress.Id,
        ShippingAddressId=savedShippingAddress?.Id,
        PickupInStore=false,
        PickupAddressId=null,
        CustomerCurrencyCode=currencyCode??context.PrimaryCurrency?.CurrencyCode,
        CurrencyRate=currencyRate,
        CustomerTaxDisplayType=taxDisplayType,
        VatNumber=address.ValueKind==JsonValueKind.Object ? PrestashopJson.Str(address, OrderNames.PS.COL.VAT_NUMBER) ?? string.Empty : string.Empty,
        OrderSubtotalInclTax=await ToOrderPrimaryAsync(context, json, PrestashopJson.Dec(json, OrderNames.PS.COL.TOTAL_PRODUCTS_WT)??0m),
        OrderSubtotalExclTax=await ToOrderPrimaryAsync(context, json, PrestashopJson.Dec(json, OrderNames.PS.COL.TOTAL_PRODUCTS)??0m),
        OrderSubTotalDiscountInclTax=await ToOrderPrimaryAsync(context, json, PrestashopJson.Dec(json, OrderNames.PS.COL.TOTAL_DISCOUNTS_TAX_INCL)??PrestashopJson.Dec(json, OrderNames.PS.COL.TOTAL_DISCOUNTS)??0m),
        OrderSubTotalDiscountExclTax=await ToOrderPrimaryAsync(context, json, PrestashopJson.Dec(json, OrderNames.PS.COL.TOTAL_DISCOUNTS_TAX_EXCL)??PrestashopJson.Dec(json, OrderNames.PS.COL.TOTAL_DISCOUNTS)??0m),
        OrderShippingInclTax=await ToOrderPrimaryAsync(context, json, PrestashopJson.Dec(json, OrderNames.PS.COL.TOTAL_SHIPPING_TAX_INCL)??PrestashopJson.Dec(json, OrderNames.PS.COL.TOTAL_SHIPPING)??0m),
        OrderShippingExclTax=await ToOrderPrimaryAsync(context, json, PrestashopJson.Dec(json, OrderNames.PS.COL.TOTAL_SHIPPING_TAX_EXCL)??PrestashopJson.Dec(json, OrderNames.PS.COL.TOTAL_SHIPPING)??0m),
        PaymentMethodAdditionalFeeInclTax=await ToOrderPrimaryAsync(context, json, PrestashopJson.Dec(json, OrderNames.PS.COL.TOTAL_WRAPPING_TAX_INCL)??0m),
        PaymentMethodAdditionalFeeExclTax=await ToOrderPrimaryAsync(context, json, PrestashopJson.Dec(json, OrderNames.PS.COL.TOTAL_WRAPPING_TAX_EXCL)??0m),
        TaxRates=string.Join("", taxRates.OrderBy(tax=>tax.Key)
            .Select(tax=>$"{tax.Key.ToString("0.####",System.Globalization.CultureInfo.InvariantCulture)}:{tax.Value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)};")),
        OrderTax=await ToOrderPrimaryAsync(context, json, Math.Max(0m, totalPaidInclTax-totalPaidExclTax)),
        OrderDiscount=0m,
        OrderTotal=orderTotalPrimary,
        RewardPointsHistoryEntryId=null,
        RedeemedRewardPointsEntryId=null,
        CheckoutAttributeDescription=string.Join("\n\n", checkoutNotes),
        CheckoutAttributesXml=string.Empty,
        CustomerLanguageId = context.GetNopLanguageId(PrestashopJson.Long(json, OrderNames.PS.COL.ID_LANG)??0L)??context.DefaultLanguage?.Id??0,
        AffiliateId=0,
        CustomerIp=string.Empty,
        PaymentMethodSystemName=settings.PaymentMethodFromModule && !string.IsNullOrEmpty(paymentMethodName)
            ?CommonHelper.EnsureMaximumLength($"{PrestashopMigrationDefaults.PaymentMethodModulePrefix}{paymentMethodName}", 400)
            :PrestashopMigrationDefaults.PaymentMethodSystemName,
        ShippingMethod=shippingMethod,
        ShippingRateComputationMethodSystemName=PrestashopMigrationDefaults.ShippingRateComputationMethodSystemName,
        CustomValuesXml=customValues.SerializeToXml(),
        SubscriptionTransactionId=null,
        Deleted=false,
        CreatedOnUtc=context.PsDate(json, OrderNames.PS.COL.DATE_ADD) ?? DateTime.UtcNow
        };

        // Called before insertion, so whatever SetStatusesAsync writes on the order is saved by
        // the same insert.
        var status=await SetStatusesAsync(context, order, json, requiresShipping);


        // A custom order number already used by another order gets the PrestaShop id appended:
        // "A100" for order 57 becomes "A100-57". The result is cut to 400 characters and reported
        // as a warning.
        var customOrderNumber = GetCustomOrderNumber(context, json);
        if (!string.IsNullOrEmpty(customOrderNumber))
        {
            if (await _orderService.GetOrderByCustomOrderNumberAsync(customOrderNumber) != null)
            {
                var newCustomOrderNumber = CommonHelper.EnsureMaximumLength($"{customOrderNumber}-{psOrderId.ToString(System.Globalization.CultureInfo.InvariantCulture)}", 400);
                await WarnAsync(context, $"Duplicate custom order number detected: original '{customOrderNumber}', prestashopOrder #{name}, using '{newCustomOrderNumber}'", PrestashopEntityType.Order, row.PrestashopId);
                customOrderNumber = newCustomOrderNumber;
            }
            order.CustomOrderNumber = customOrderNumber;
        }
        else
            order.CustomOrderNumber = string.Empty;

        await _orderService.InsertOrderAsync(order);

        // The mapping is saved right after insertion with no content hash. LoadOrderAsync treats a
        // mapped order without a hash as incomplete and completes it, and it writes the full
        // mapping only at its end.
        await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.Order, row.PrestashopId, nameof(Order), order.Id,
        context.Run.Id, true, reference ?? string.Empty, 0, null, null, null);

        // With no custom number from PrestaShop, the formatter runs only after insertion, so it
        // receives the order with its database Id. A second save then stores the number.
        if(string.IsNullOrEmpty(order.CustomOrderNumber))
        {
            order.CustomOrderNumber=_customNumberFormatter.GenerateOrderCustomNumber(order);
            await _orderService.UpdateOrderAsync(order);
        }

        return (order, status);
    }
}
