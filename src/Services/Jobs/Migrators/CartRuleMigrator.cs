/*
 * Turns PrestaShop cart rule records into NopCommerce discounts in two phases: ExtractAsync pages
 * raw rules into staging rows, and LoadAsync replays each staged row through LoadCartRuleAsync.
 * Each row yields one main discount: a reduction discount, or a 100% shipping discount when the
 * rule only grants free shipping. A rule with both a reduction and free shipping also gets a
 * second shipping discount, mapped under the rule key plus ":shipping". Describe builds the admin
 * comment and restriction flag, HasConditions decides whether a codeless rule is disabled, and
 * FillCommonFields sets the fields both discounts share. SaveDiscountAsync persists each discount
 * and records its map entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Domain.Discounts;
using Nop.Services.Catalog;
using Nop.Services.Discounts;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates PrestaShop cart rules (ps_cart_rule) into NopCommerce discounts.
/// Cart rules and catalog rules have different shapes in PrestaShop, so this
/// maps the pieces that translate cleanly:
/// - Name, coupon code, validity dates and usage limits — direct
/// - Percentage or fixed amount reductions — direct
/// - Free shipping — a second discount carrying the same coupon codes
/// Rules NopCommerce cannot model (buy-X-get-Y, carrier restrictions, country
/// limits, valid days) are imported with their details kept in the admin
/// comment and flagged for review.
/// </summary>
public class CartRuleMigrator : EntityMigratorBase
{
    #region Fields

    /// <summary>
    /// Used to insert, update and fetch the discounts that the migration maps to cart rules.
    /// </summary>
    protected readonly IDiscountService _discountService;
    /// <summary>
    /// Used only to look up and create the discount-to-product mapping for rules that target a
    /// single product.
    /// </summary>
    protected readonly IProductService _productService;

    #endregion

    #region Ctor

    public CartRuleMigrator(MigrationServices services,
        IDiscountService discountService,
        IProductService productService)
        : base(services)
    {
        _discountService = discountService;
        _productService = productService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Converts an amount expressed in a PrestaShop currency to the shop's
    /// primary store currency.
    /// </summary>
    protected async Task<decimal> ToPrimaryFromCurrencyAsync(MigrationContext context, decimal amount, long currencyId)
    {
        // Converts only when the rule names a currency other than the shop default and that
        // currency has a positive rate, dividing by it: 20 at rate 1.25 becomes 16. Otherwise the
        // amount is passed through unchanged.
        if (currencyId > 0 && currencyId != context.Shop?.DefaultCurrencyId
            && context.Shop?.Currencies.TryGetValue((int)currencyId, out var currency) == true
            && currency.ConversionRate > 0)
            amount /= currency.ConversionRate;

        // The default-currency amount then goes through the base conversion to the primary store
        // currency.
        return await ToPrimaryAsync(context, amount);
    }

    /// <summary>
    /// Builds the rule's full description stored in the admin comment. Returns
    /// whether the rule carries restrictions NopCommerce cannot model, so the
    /// caller can warn about them.
    /// </summary>
    protected static (string Text, bool HasRestrictions) Describe(MigrationContext context,
        System.Text.Json.JsonElement json)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Imported from PrestaShop cart rule #{PrestashopJson.Id(json)} {context.Lang(json, "name")}");

        var code = PrestashopJson.Str(json, "code");
        if (!string.IsNullOrWhiteSpace(code))
            sb.AppendLine(code.Trim());

        // A missing or unknown reduction currency falls back to the shop's own currency code in
        // the text.
        var currencyId = PrestashopJson.Int(json, "reduction_currency") ?? 0;
        var currencyCode = context.Shop?.Currencies.TryGetValue(currencyId, out var currency) == true
            ? currency.IsoCode
            : context.Shop?.CurrencyCode;

        if (PrestashopJson.Dec(json, "reduction_amount") is > 0)
            sb.AppendLine($"Fixed reduction: {PrestashopJson.Str(json, "reduction_amount")} {currencyCode} " +
                $"({(PrestashopJson.Bool(json, "reduction_tax") ? "tax included" : "tax excluded")}, " +
                $"{(PrestashopJson.Bool(json, "reduction_with_tax") ? "reduction counts tax included" : "tax excluded")}).");

        if (PrestashopJson.Dec(json, "gift_product_discount_price") is > 0)
            sb.AppendLine($"Gift product is free when added from a cart value of " +
                $"{(PrestashopJson.Bool(json, "gift_product_discount_taxIncluded") ? "tax included" : "tax excluded")}.");

        // Only restriction flags that are set to true appear in the comment, and their presence
        // alone decides the HasRestrictions result. The free_shipping flag is counted here too.
        var restrictionFlags = new[] { "free_shipping", "carrier_restriction", "group_restriction",
            "cart_rule_restriction", "product_restriction", "shop_restriction" }
            .Where(name => PrestashopJson.Bool(json, name))
            .ToList();
        if (restrictionFlags.Any())
            sb.AppendLine("This rule uses NopCommerce's *automatic* discount application " +
                $"(no coupon), which applies it to every shopper — {string.Join(", ", restrictionFlags)}.");

        if (PrestashopJson.Long(json, "gift_product") is > 0)
            sb.AppendLine("Reward: free gift — " +
                $"{PrestashopJson.Str(json, "gift_product")} " +
                $"(attach: {PrestashopJson.Str(json, "gift_product_attribute")}).");

        if (PrestashopJson.Long(json, "product") is > 0)
            sb.AppendLine($"Reduction on product {PrestashopJson.Str(json, "product")}.");

        // A missing barcode value counts as 0, so neither barcode line is written.
        var barcodes = PrestashopJson.Long(json, "barcode") ?? 0;
        if (barcodes == -1)
            sb.AppendLine("Barcode unchecker restriction (EAN-based rule).");
        else if (barcodes == -2)
            sb.AppendLine("Barcode checker restriction (EAN-based rule).");

        // These values are written as raw strings, so an absent field shows as whatever Str
        // returns for it.
        sb.AppendLine($"Priority: {PrestashopJson.Str(json, "priority")}. Quantity per user: {PrestashopJson.Str(json, "quantity_per_user")}. " +
            $"Partial use: {(PrestashopJson.Bool(json, "partial_use") ? "Yes" : "No")}. " +
            $"Minimum amount: {PrestashopJson.Str(json, "minimum_amount")}. " +
            $"Stops further cart rule processing: {(PrestashopJson.Bool(json, "priority_stop") ? "Yes" : "No")}. " +
            $"Active: {(PrestashopJson.Bool(json, "active") ? "Yes" : "No")}");

        // Trailing line breaks are trimmed so the stored admin comment does not end with an empty
        // line.
        return (sb.ToString().TrimEnd(), restrictionFlags.Any());
    }

    /// <summary>True when the rule carries restrictions the plugin cannot enforce.</summary>
    protected static bool HasConditions(System.Text.Json.JsonElement json, bool hasRestrictions)
    {
        // Beyond the Describe flags, a positive minimum amount, country restriction or carrier
        // restriction also counts as a condition. Any one of them is enough.
        return hasRestrictions
            || PrestashopJson.Dec(json, "minimum_amount") is > 0
            || PrestashopJson.Long(json, "country_restriction") > 0
            || PrestashopJson.Long(json, "carrier_restriction") > 0;
    }

    /// <summary>Applies the fields both generated discounts share.</summary>
    protected static void FillCommonFields(MigrationContext context, Discount discount,
        System.Text.Json.JsonElement json, string name, string comment)
    {
        // The code is read and trimmed again here rather than passed in, so both generated
        // discounts get identical coupon settings.
        var code = PrestashopJson.Str(json, "code")?.Trim();

        // Names are cut to 200 characters and codes to 100; the caller warns only about code
        // truncation.
        discount.Name = CommonHelper.EnsureMaximumLength(name, 200);
        // An empty or blank-after-trim code makes the discount automatic, with no coupon required.
        discount.RequiresCouponCode = !string.IsNullOrEmpty(code);
        discount.CouponCode = string.IsNullOrEmpty(code) ? null : CommonHelper.EnsureMaximumLength(code, 100);
        discount.AdminComment = comment;

        discount.StartDateUtc = context.PsDate(json, "date_from");
        discount.EndDateUtc = context.PsDate(json, "date_to");
        // Every imported discount is cumulative, with no quantity or amount cap and no vendor.
        discount.IsCumulative = true;
        discount.MaximumDiscountedQuantity = null;
        discount.MaximumDiscountAmount = null;
        discount.VendorId = null;
        discount.AppliedToSubCategories = false;

        var totalCodes = PrestashopJson.Int(json, "quantity") ?? 0;
        var perCustomer = PrestashopJson.Int(json, "quantity_per_user") ?? 0;
        // A rule with no remaining quantity is imported inactive even when PrestaShop marks it
        // active. A missing active field counts as active.
        discount.IsActive = PrestashopJson.Bool(json, "active", true) && totalCodes > 0;

        // The total count wins when it is the tighter limit: quantity 10 with 0 or 20 per user
        // gives 10 uses in total, while quantity 10 with 2 per user gives 2 per customer. Quantity
        // 0 with 3 per user gives 3 per customer on a discount that stays inactive.
        if (totalCodes > 0 && (perCustomer <= 0 || totalCodes <= perCustomer))
        {
            discount.DiscountLimitation = DiscountLimitationType.NTimesOnly;
            discount.LimitationTimes = totalCodes;
        }
        else if (perCustomer > 0)
        {
            discount.DiscountLimitation = DiscountLimitationType.NTimesPerCustomer;
            discount.LimitationTimes = perCustomer;
        }
        else
        {
            discount.DiscountLimitation = DiscountLimitationType.Unlimited;
            discount.LimitationTimes = 0;
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Map entries are keyed by the given key, so the main and shipping discounts of one rule keep
    /// separate entries. The lowercased coupon code is stored alongside.
    /// </summary>
    protected async Task SaveDiscountAsync(MigrationContext context, string key, Discount discount, bool isNew,
        bool createdByPlugin, DateTime? updatedAt, string hash)
    {
        // The insert must finish before the map entry is saved, because the map records
        // discount.Id.
        if (isNew)
            await _discountService.InsertDiscountAsync(discount);
        else
            await _discountService.UpdateDiscountAsync(discount);

        await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.CartRule, key,
            nameof(Discount), discount.Id, context.Run.Id,
            createdByPlugin, discount.CouponCode?.ToLowerInvariant() ?? string.Empty,
            0, updatedAt, hash);
    }

    public override MigrationStepType StepType => MigrationStepType.CartRules;

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        // A page size of 0 or below becomes 1, and oversized values are capped at the toolkit
        // maximum.
        var pageSize = Math.Clamp(context.Settings.PageSize, 1, PrestashopMigrationDefaults.MaxPageSize);
        // Each returned item becomes one staging row keyed by its cart_rules id, with its position
        // in the page and its raw JSON kept for the load phase.
        var count = await ExtractPagedAsync(context, "cart_rules",
            MigrationSettingsService.BuildCartRulesFilters(context.Settings), null, pageSize,
            items => Task.FromResult<IList<MigrationStaging>>(items.Select((item, index) =>
                NewRow(context, PrestashopEntityType.CartRule, PrestashopId.For("cart_rules", PrestashopJson.Id(item)), null, index, item.GetRawText())).ToList()));

        await EndExtractAsync(context, count);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // Cart rule map entries are preloaded before the per-row lookups in LoadCartRuleAsync run.
        await _services.MapService.PreloadAsync(context.StoreId, PrestashopEntityType.CartRule);

        // Only cart rule rows are loaded as roots, and each one goes through LoadCartRuleAsync.
        await LoadRootsAsync(context, [PrestashopEntityType.CartRule],
            PrestashopMigrationDefaults.LoadBatchDefault, null,
            (row, json) => LoadCartRuleAsync(context, row, json));
    }

    /// <summary>
    /// Converts one ps_cart_rule row into a coupon discount, plus a separate
    /// coupon discount flagged free-shipping when the rule grants it. Returns
    /// not-migratable warnings for the rule patterns NopCommerce cannot model.
    /// </summary>
    protected async Task<LoadResult> LoadCartRuleAsync(MigrationContext context, MigrationStaging row,
        System.Text.Json.JsonElement json)
    {
        var settings = context.Settings;
        var ruleId = PrestashopJson.Id(json);
        // The localized name is collapsed to a single line, and an empty result falls back to the
        // rule id: "Cart rule 42".
        var title = HtmlHelper.SingleLine(context.Lang(json, "name"));
        if (string.IsNullOrEmpty(title))
            title = $"Cart rule {ruleId}";

        var code = PrestashopJson.Str(json, "code")?.Trim();

        // Customer-specific rules are vouchers handed to one customer; they are
        // imported only when the settings allow it.
        var customerRestricted = (PrestashopJson.Long(json, "id_customer") ?? 0) > 0;
        if (customerRestricted && !settings.ImportCustomerSpecificCartRules)
            return LoadResult.Skipped("customer specific cart rule");

        var percent = PrestashopJson.Dec(json, "reduction_percent") ?? 0m;
        var amount = PrestashopJson.Dec(json, "reduction_amount") ?? 0m;
        var freeShipping = PrestashopJson.Bool(json, "free_shipping");

        // Rules with no percentage, no amount and no free shipping are skipped with a warning
        // before any discount is looked up or created.
        if (percent <= 0 && amount <= 0 && !freeShipping)
        {
            await WarnAsync(context, $"Cart rule '{title}' grants a gift product, a free gift or nothing at all — not migratable.",
                PrestashopEntityType.CartRule, row.PrestashopId, 0);
            return LoadResult.Skipped("not migratable");
        }

        // A rule granting a fixed-amount reduction needs the target currency
        // conversion; when the currency refresh failed, the rule cannot be
        // imported correctly and is deferred to a retry run like everything
        // else rather than imported with a raw, unconverted amount.
        if (percent <= 0 && amount > 0 && IsCurrencyBlocked(context))
            return LoadResult.Skipped("Deferred: currencies could not be refreshed on this run — retry to import this cart rule correctly.");

        // The content hash and the update date feed ShouldUpdate on later runs. Only the main
        // discount's map entry stores the hash.
        var hash = MigrationMapService.GetContentHash(row.Json);
        var updatedAt = context.PsDate(json, "date_upd");
        var map = await _services.MapService.GetAsync(context.StoreId, row.PrestashopId);
        // A map entry whose discount no longer exists leaves discount null, so the rule is
        // inserted again as new.
        var discount = map == null ? null : await _discountService.GetDiscountByIdAsync(map.NopEntityId);

        // An unchanged rule is skipped but still reports the existing discount id. In that case
        // the shipping companion is not revisited either.
        if (discount != null && !ShouldUpdate(context, map, updatedAt, hash))
            return LoadResult.Skipped(null, discount.Id);

        // Codes are checked against the same 100-character limit that FillCommonFields truncates
        // to.
        if (!string.IsNullOrEmpty(code) && code.Length > 100)
            await WarnAsync(context, $"Cart rule code '{code}' is longer than 100 characters and was truncated.",
                PrestashopEntityType.CartRule, row.PrestashopId, 0);

        // The restriction result drives both the one-time warning below and the conditional check
        // further down.
        var (comment, hasRestrictions) = Describe(context, json);

        if (hasRestrictions)
            await WarnOnceAsync(context, "cart-rule-restrictions",
                "Cart rule restrictions are not imported — they are kept in the discount's admin comment for review.");
        if ((PrestashopJson.Long(json, "customer_code") ?? 0) > 0)
            await WarnOnceAsync(context, "cart-rule-customer-code",
                "Cart rule customer codes are not imported — NopCommerce restricts coupons per store, not per customer.");
        if ((PrestashopJson.Dec(json, "minimum_amount") ?? 0) > 0)
            await WarnOnceAsync(context, "cart-rule-minimum",
                "Cart rule minimum order amounts are not imported — NopCommerce has no cart-value coupon condition.");

        // The code is appended only when it differs from the title, ignoring case: title "Summer"
        // with code "SUMMER" stays "Summer", while code "SUM10" gives "Summer (SUM10)".
        var name = string.IsNullOrEmpty(code) || string.Equals(title, code, StringComparison.OrdinalIgnoreCase)
            ? title
            : $"{title} ({code})";

        var hasReduction = percent > 0 || amount > 0;
        var isNew = discount == null;
        // New discounts count as created by the plugin; existing ones keep the flag from their map
        // entry.
        var createdByPlugin = map?.CreatedByPlugin ?? true;

        // A rule with no code of its own but with conditions is just a label
        // for a campaign decision that cannot be coded automatically — better
        // to import it disabled as a reference than as an unconditional
        // campaign that every shopper gets.
        discount ??= new Discount();
        FillCommonFields(context, discount, json, name, comment);

        // IsActive is read after FillCommonFields, so rules already inactive because of zero
        // quantity or the active flag get no extra warning.
        var conditional = string.IsNullOrEmpty(code) && discount.IsActive
            && HasConditions(json, hasRestrictions);
        if (conditional)
        {
            discount.IsActive = false;
            await WarnAsync(context, $"Cart rule '{title}' carries conditions NopCommerce cannot code automatically " +
                "and has no own coupon code — imported disabled for manual review.",
                PrestashopEntityType.CartRule, row.PrestashopId, 0);
        }

        if (hasReduction)
        {
            var reductionProduct = PrestashopJson.Long(json, "reduction_product") ?? 0;
            // A positive product id targets that product; 0 or a negative value falls back to an
            // order subtotal discount.
            discount.DiscountType = reductionProduct > 0 ? DiscountType.AssignedToSkus : DiscountType.AssignedToOrderSubTotal;

            if (reductionProduct < 0)
                await WarnOnceAsync(context, "reduction_percent",
                    "Cart rule discounts on the cheapest or best-selling product are imported as order subtotal discounts.");

            if (percent > 0)
            {
                discount.UsePercentage = true;
                // A percentage rule clears the fixed amount. If a rule has both, the percentage
                // wins and the amount is ignored.
                discount.DiscountPercentage = Math.Round(percent, 4);
                discount.DiscountAmount = 0;
            }
            else
            {
                discount.UsePercentage = false;
                // Fixed amounts are converted from the rule's reduction currency into the primary
                // currency before storing.
                discount.DiscountAmount = await ToPrimaryFromCurrencyAsync(context, amount,
                    PrestashopJson.Long(json, "reduction_currency") ?? 0);
                discount.DiscountPercentage = 0;
            }

            // The discount is saved before the product mapping so that discount.Id exists for the
            // mapping row.
            await SaveDiscountAsync(context, row.PrestashopId, discount, isNew, createdByPlugin, updatedAt, hash);

            // The product is resolved through the migration map. An unmapped product leaves the
            // discount without a product and logs a warning.
            if (reductionProduct > 0)
            {
                var productId = await _services.MapService.GetNopIdAsync(context.StoreId,
                    PrestashopId.For("products", reductionProduct));
                if (productId == 0)
                    await WarnAsync(context, $"Product {reductionProduct} discounted by cart rule '{title}' was not imported — " +
                        "the discount is active but has no product assigned.",
                        PrestashopEntityType.CartRule, row.PrestashopId, discount.Id);
                else if (await _productService.GetDiscountAppliedToProductAsync(productId, discount.Id) == null)
                    await _productService.InsertDiscountProductMappingAsync(new DiscountProductMapping
                    {
                        DiscountId = discount.Id,
                        EntityId = productId,
                    });
            }
        }
        else
        {
            // A zero-reduction rule that grants free shipping imports as a
            // free-shipping discount and exercises only that capability.
            discount.DiscountType = DiscountType.AssignedToShipping;
            // The free-shipping-only case reuses the main discount and the rule's own map key, so
            // no ":shipping" entry is created for it.
            discount.UsePercentage = true;
            discount.DiscountPercentage = 100;
            discount.DiscountAmount = 0;

            await SaveDiscountAsync(context, row.PrestashopId, discount, isNew, createdByPlugin, updatedAt, hash);
        }

        if (hasReduction && freeShipping)
        {
            // The suffix gives the companion discount its own map entry, which is found and
            // updated on reruns instead of being duplicated.
            var shippingKey = row.PrestashopId + ":shipping";
            var shippingMap = await _services.MapService.GetAsync(context.StoreId, shippingKey);
            var shipping = shippingMap == null ? null : await _discountService.GetDiscountByIdAsync(shippingMap.NopEntityId);
            var isNewShipping = shipping == null;

            shipping ??= new Discount();
            FillCommonFields(context, shipping, json, $"{title} (free shipping)", comment);
            // The companion copies the disabled state of a conditional rule so it cannot grant
            // free shipping on its own.
            if (conditional)
                shipping.IsActive = false;
            shipping.DiscountType = DiscountType.AssignedToShipping;
            shipping.UsePercentage = true;
            shipping.DiscountPercentage = 100;
            shipping.DiscountAmount = 0;

            // The companion is saved with a null hash, so only the main entry carries the content
            // hash.
            await SaveDiscountAsync(context, shippingKey, shipping, isNewShipping,
                shippingMap?.CreatedByPlugin ?? true, updatedAt, hash: null);
        }

        // The result always reports the main discount's id. Inserted or updated follows whether
        // the main discount was new.
        return isNew ? LoadResult.Inserted(discount.Id) : LoadResult.Updated(discount.Id);
    }

    #endregion
}
