/*
 * Processes one staged PrestaShop product row end to end, along with the specific price rules
 * around it. LoadProductAsync skips inactive products when configured, and skips unchanged ones
 * using the map's change date and content hash, unless a stored sale end has passed. Otherwise it
 * finds or creates the product, fills it through FillProductAsync and saves it. It then writes the
 * slug, translations, images, combinations, stock, prices, tags, categories, manufacturer,
 * features, attachments, customization fields and store mappings. Finally it rewrites the map with
 * the hash and extra JSON. The remaining methods classify specific prices and turn fixed prices
 * and reductions into nop prices.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Services.Catalog;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    protected async Task<LoadResult> LoadProductAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;

        PrestashopJson.Id(json);

        // prestashop `active`: the product is switched off in the shop's back office
        if (!settings.ImportInactiveProducts && PrestashopJson.TryGet(json, "active", out _)
            && !PrestashopJson.Bool(json, "active", true))
            return LoadResult.Skipped("top_level_reason_disabled");

        // With combinations turned off the list is empty. That also removes combination SKUs from
        // existing-product matching and makes withCombinations false.
        var combinations = settings.ImportCombinations
            ? GetChildren(row.PrestashopId, PrestashopEntityType.Combination)
            : [];
        var stockRows = GetChildren(row.PrestashopId, PrestashopEntityType.StockAvailable);
        var specificPrices = GetChildren(row.PrestashopId, PrestashopEntityType.SpecificPrice);

        var linkRewrite = context.Lang(json, "link_rewrite");

        // PrestaShop's own change date, or a content hash including the nested rows
        var updatedAt = context.PsDate(json, "date_upd");
        // The hash covers the product row plus all of its child rows, so a change in a
        // combination, stock row or specific price triggers an update even when date_upd is
        // unchanged.
        var childrenJson = _children.TryGetValue(row.PrestashopId, out var childRows)
            ? string.Join("\n", childRows.Select(child => child.Json))
            : string.Empty;
        var hash = MigrationMapService.GetContentHash(row.Json + childrenJson);

        var map = await _services.MapService.GetAsync(context.StoreId, row.PrestashopId);

        var product = map == null ? null : await _productService.GetProductByIdAsync(map.NopEntityId);
        // A mapped product that was deleted in nop counts as missing. Because its map still
        // exists, the existing-product search is skipped and a fresh product is inserted.
        if (product?.Deleted == true) product = null;

        // An unchanged product is still reloaded once its stored sale end has passed, so its price
        // is rebuilt.
        if (product != null && !HasExpiredSale(map) && !ShouldUpdate(context, map, updatedAt, hash))
            return LoadResult.Skipped(nopEntityId: product.Id);

        // Products created by this plugin, and rows with no map yet, start as true. The flag
        // becomes false when an existing nop product is adopted.
        var createdByPlugin = map?.CreatedByPlugin ?? true;

        // we have no map for this product yet: look for an existing product first,
        // so we don't create a duplicate
        if (product == null && map == null)
        {
            product = await FindExistingProductAsync(context, json, combinations);
            if (product != null)
            {
                createdByPlugin = false;
                await LogAsync(context, MigrationLogLevel.Info, "Existing product found for '" + context.Lang(json, "name") + "': " + product.Name, null, PrestashopEntityType.Product, row.PrestashopId, product.Id);
            }
        }

        var isNew = product == null;

        product ??= new Product();
        await FillProductAsync(context, product, json, isNew);

        if (isNew)
        {
            await _productService.InsertProductAsync(product);

            // map IS required directly after creating the product: its seo friendly
            // url is wanted on the first pass, and later passes do not normally
            // overwrite slugs (OverwriteAdminEditableFields)
            await _services.MapService.SaveAsync(
                context.StoreId, PrestashopEntityType.Product, row.PrestashopId, nameof(Product),
                product.Id, context.Run.Id, createdByPlugin, linkRewrite ?? string.Empty);
        }
        else
            await _productService.UpdateProductAsync(product);

        // The slug is written for new products, when overwriting is allowed, or when the product
        // has no active slug.
        if (isNew || settings.OverwriteAdminEditableFields
            || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(product.Id, nameof(Product), 0)))
            await _services.SlugHelper.EnsureSlugAsync(product, linkRewrite, product.Name);

        await SaveTranslationsAsync(context, product, json);

        // duplicate skus break lookups, so warn about them but import anyway
        if (!string.IsNullOrEmpty(product.Sku))
        {
            // The check runs after saving, so the product's own Id can be excluded from the match.
            var duplicate = await _productService.GetProductBySkuAsync(product.Sku);
            if (duplicate != null && duplicate.Id != product.Id)
                await WarnAsync(context,
                    $"Product sku '{product.Sku}' of '{product.Name}' is already used by product '{duplicate.Name}' ({duplicate.Id}).",
                    PrestashopEntityType.Product, row.PrestashopId, product.Id);
        }

        var pictures = await SaveImagesAsync(context, product, json);
        var sale = await FindProductSaleAsync(context, specificPrices);

        // SaveCombinationsAsync only runs when there are combinations. Its result decides whether
        // StockRules treats stock per combination or per product.
        var withCombinations = combinations.Any() && await SaveCombinationsAsync(context, product, json, combinations, stockRows, sale, pictures);

        await StockRules.ApplyToProductAsync(context, _productService, product, stockRows, withCombinations);
        // A second update is needed because the stock rules may change fields on the already saved
        // product.
        await _productService.UpdateProductAsync(product);

        var (salePriceId, tierPriceCount, specialPriceEndsAt) = await SaveSpecificPricesAsync(
            context, product, json, specificPrices, sale);

        if (settings.ImportTags)
            await SaveTagsAsync(context, product, json, isNew);
        await SaveCategoriesAsync(context, product, json);
        await SaveManufacturerAsync(context, product, json);
        if (settings.ImportFeatures)
            await SaveFeaturesAsync(context, product, json);
        await SaveAttachmentAsync(context, product, json);
        await SaveCustomizationFieldsAsync(context, product, row.PrestashopId);

        await SaveStoreMappingAsync(context, product);

        // the product map stores which prestashop id already has a product, and
        // when its special price expires - the incremental sync uses both
        var precomputed = new JsonObject
        {
            ["ship"] = !product.IsShipEnabled,
            ["baseRegularPrice"] = product.OldPrice > 0 ? product.OldPrice : product.Price,
            ["priceDiscriminator"] = salePriceId,
            ["saleEnds"] = specialPriceEndsAt,
            ["combinations"] = withCombinations ? combinations.Count : 0,
            ["isVirtual"] = PrestashopJson.Bool(json, "is_virtual")
        };

        // This second save adds the change date, the content hash and the extra JSON that
        // ShouldUpdate and HasExpiredSale rely on. If the row fails before this point, only the
        // map saved right after insertion exists.
        await _services.MapService.SaveAsync(
            context.StoreId, PrestashopEntityType.Product, row.PrestashopId,
            nameof(Product), product.Id, context.Run.Id, createdByPlugin,
            linkRewrite ?? string.Empty, 0, updatedAt, hash,
            precomputed.ToJsonString());

        return isNew
            ? LoadResult.Inserted(product.Id)
            : LoadResult.Updated(product.Id);
    }

    /// <summary>
    /// The two explicit modes override the store; any other mode follows the store's
    /// PricesIncludeTax setting.
    /// </summary>
    protected bool IncludesTax(MigrationContext context) =>
        context.Settings.ProductPriceTaxMode switch
        {
            ProductPriceTaxMode.TaxExcluded => false,
            ProductPriceTaxMode.TaxIncluded => true,
            _ => _taxSettings.PricesIncludeTax
        };

    /// <summary>
    /// A per-reason count is kept in the run context for LogSkippedSpecificPricesAsync, while the
    /// warning itself is issued once per reason.
    /// </summary>
    protected async Task SkipSpecificPriceAsync(MigrationContext context, string reason)
    {
        var skipped = await context.GetOrAddAsync(SkippedSpecificPricesKey,
            () => Task.FromResult(new Dictionary<string, int>(StringComparer.Ordinal)));
        skipped[reason] = skipped.TryGetValue(reason, out var count) ? count + 1 : 1;

        await WarnOnceAsync(context, "specific-price-" + reason, "Skipped specific prices: " + reason);
    }

    /// <summary>
    /// Checks run in order and the first matching reason is returned; null means the rule can be
    /// imported. A rule for another shop is only skipped when a shop id is configured or the source
    /// has more than one shop.
    /// </summary>
    protected static string GetSkipReason(MigrationContext context, JsonElement specificPrice, DateTime now)
    {
        if (PrestashopJson.Long(specificPrice, "id_cart").GetValueOrDefault() > 0)
            return "specific_price_cart";
        if (PrestashopJson.Long(specificPrice, "id_customer").GetValueOrDefault() > 0)
            return "specific_price_customer";
        if (PrestashopJson.Long(specificPrice, "id_country").GetValueOrDefault() > 0)
            return "specific_price_country";
        if (PrestashopJson.Long(specificPrice, "id_currency").GetValueOrDefault() > 0)
            return "specific_price_currency";
        var shopId = PrestashopJson.Long(specificPrice, "id_shop").GetValueOrDefault();
        if (shopId > 0 && shopId != StockRules.GetTargetShopId(context)
            && (context.Settings.ShopId > 0 || context.Shop?.Shops.Count > 1))
            return "specific_price_shop";

        var to = context.PsDate(specificPrice, "to");
        // Only a past end date skips a rule; a start date in the future is not a skip reason here.
        if (to.HasValue && to.Value < now)
            return "specific_price_expired";

        return null;
    }

    /// <summary>
    /// A product-level sale must apply to the whole product, every group, no catalogue rule and a
    /// quantity of 1. It must also have no end date and must already have started. A from_quantity
    /// of 0 or a missing one counts as 1.
    /// </summary>
    protected static bool IsProductSale(MigrationContext context, JsonElement specificPrice, DateTime now)
    {
        if (context.Settings.SpecificPriceSaleMode == SpecificPriceSaleMode.TierPricesOnly)
            return false;

        if (PrestashopJson.Long(specificPrice, "id_product_attribute").GetValueOrDefault() > 0
            || PrestashopJson.Long(specificPrice, "id_group").GetValueOrDefault() > 0
            || PrestashopJson.Long(specificPrice, "id_specific_price_rule").GetValueOrDefault() > 0
            || Math.Max(1, PrestashopJson.Int(specificPrice, "from_quantity").GetValueOrDefault(1)) > 1)
            return false;

        var from = context.PsDate(specificPrice, "from");
        var to = context.PsDate(specificPrice, "to");

        return !to.HasValue && (!from.HasValue || from.Value <= now);
    }

    protected Task<JsonElement> FindProductSaleAsync(MigrationContext context, IList<JsonElement> specificPrices)
    {
        if (!context.Settings.ImportSpecificPrices)
            return Task.FromResult(default(JsonElement));

        var now = DateTime.UtcNow;

        // The qualifying rule with the lowest id wins. When importing is off or nothing qualifies,
        // the result is a default JsonElement with ValueKind Undefined.
        return Task.FromResult(specificPrices
            .OrderBy(item => PrestashopJson.Id(item))
            .FirstOrDefault(item => GetSkipReason(context, item, now) == null && IsProductSale(context, item, now)));
    }

    /// <summary>
    /// Returns true only when ExtraJson holds a string saleEnds that parses, read as UTC, to a time
    /// at or before now. A missing or malformed value gives false.
    /// </summary>
    protected static bool HasExpiredSale(MigrationMap map)
    {
        if (string.IsNullOrEmpty(map?.ExtraJson))
            return false;

        try
        {
            var extra = PrestashopJson.Parse(map.ExtraJson);
            if (extra.ValueKind != JsonValueKind.Object
                || !PrestashopJson.TryGet(extra, "saleEnds", out var saleEnds)
                || saleEnds.ValueKind != JsonValueKind.String)
                return false;

            return DateTime.TryParse(saleEnds.GetString(), CultureInfo.InvariantCulture,
                       DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var endsAt)
                   && endsAt <= DateTime.UtcNow;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    protected async Task<decimal> ToNopReductionAsync(MigrationContext context, decimal amount, bool amountIncludesTax, long taxGroupId)
    {
        var includeTax = IncludesTax(context);
        var value = amount;

        // Conversion only happens when the amount's tax basis differs from the store's. For
        // example, a reduction of 12 including 20% tax becomes 10 when store prices exclude tax.
        if (amount != 0 && amountIncludesTax != includeTax && taxGroupId > 0
            && await IsTaxAppliedAsync(context))
        {
            var rate = await TaxRuleGroupMigrator.GetRateAsync(context, _services, taxGroupId);
            if (rate.HasValue)
                value = includeTax
                    ? amount * (1 + rate.Value / 100)
                    : amount / (1 + rate.Value / 100);
        }

        return await ToPrimaryAsync(context, value);
    }

    protected async Task<(decimal basePrice, decimal price, bool discounted)> GetSpecificPriceAsync(
        MigrationContext context, JsonElement specificPrice, decimal regularPriceExclTax, decimal ecotax,
        long taxGroupId, decimal impact = 0m)
    {
        // A missing price reads as -1 and means no fixed price. In that case the caller's regular
        // price is used unchanged. With a fixed price, the combination impact and the ecotax are
        // added before tax.
        var fixedPrice = PrestashopJson.Dec(specificPrice, "price").GetValueOrDefault(-1);
        var basePrice = await ToNopPriceAsync(context,
            fixedPrice >= 0 ? fixedPrice + impact + ecotax : regularPriceExclTax, taxGroupId);

        var reduction = PrestashopJson.Dec(specificPrice, "reduction").GetValueOrDefault();
        var price = basePrice;
        if (reduction > 0)
        {
            // A percentage reduction is a fraction capped at 1, so 0.15 on 20 gives 17. An amount
            // reduction is first converted to the store's tax basis.
            if (string.Equals(PrestashopJson.Str(specificPrice, "reduction_type"), "percentage", StringComparison.OrdinalIgnoreCase))
                price = basePrice * (1 - Math.Min(reduction, 1));
            else
                price = basePrice - await ToNopReductionAsync(context, reduction,
                    PrestashopJson.Bool(specificPrice, "reduction_tax", true), taxGroupId);
        }

        // Negative results are clamped to 0 before rounding. The price only counts as discounted
        // when it is strictly below basePrice.
        price = MoneyHelper.Round(Math.Max(0, price));

        return (basePrice, price, price < basePrice);
    }
}
