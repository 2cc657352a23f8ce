/*
 * Turns the specific prices of one Prestashop product into nopCommerce prices. The product's sale
 * price rewrites Price and OldPrice, qualifying combination prices become overridden combination
 * prices, and the rest become tier prices. SaveSpecificPricesAsync walks the prices in id order
 * and reads the product's tier prices once, adding to that list as it inserts. It maps each tier
 * price by its specific-price key, then deletes mapped tier prices whose key was not imported in
 * the same pass. LogSkippedSpecificPricesAsync reports the per-reason skip counts kept in
 * context.Bag, and GetParentProductId builds a staged product key from a child row.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Media;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    #region Specific prices

    /// <summary>
    /// Imports Prestashop specific prices.
    /// 
    /// The product's sale specific price sets the product price and old price.
    /// Combination specific prices that are active now, have no end date, no customer
    /// group and no quantity limit are written to the nopCommerce product attribute
    /// combination as its overridden price. Other product specific prices become
    /// tier prices for all stores, scoped to the mapped customer role, quantity and
    /// date range. Mapped tier prices that were not imported again are deleted.
    /// Anything that cannot be represented is skipped.
    /// </summary>
    protected async Task<(long? SalePriceId, int ImportedCount, DateTime? SaleEndUtc)> SaveSpecificPricesAsync(
        MigrationContext context, Product product, JsonElement json,
        IList<JsonElement> specificPrices, JsonElement sale)
    {
        var settings = context.Settings;
        // With the setting off nothing is read or written, so existing tier prices stay, and the
        // cleanup below does not run either.
        if (!settings.ImportSpecificPrices)
        {
            return (null, 0, null);
        }

        var productId = PrestashopJson.Id(json);
        var prestashopProductId = PrestashopId.For(PrestashopEntityType.Product, productId);
        var taxGroupId = PrestashopJson.Long(json, "id_tax_rules_group") ?? 0L;
        var productEcotax = PrestashopJson.Dec(json, "ecotax") ?? 0m;
        // Ecotax is added to the base price. For example, price 10 with ecotax 0.5 gives a regular
        // price of 10.5 for GetSpecificPriceAsync.
        var regularPrice = (PrestashopJson.Dec(json, "price") ?? 0m) + productEcotax;
        // Combinations are keyed by Prestashop id; when an id appears twice, the first row wins.
        var combinations = GetChildren(prestashopProductId, PrestashopEntityType.Combination)
            .GroupBy(combination => PrestashopJson.Id(combination))
            .ToDictionary(group => group.Key, group => group.First());
        // A single timestamp is taken so every specific price in the pass is judged against the
        // same instant.
        var now = DateTime.UtcNow;
        long? salePriceId = null;
        DateTime? saleEndUtc = null;
        var productChanged = false;
        var combinationWarned = false;
        // Holds the staging ids of the tier-price keys written in this pass; the cleanup loop and
        // the returned count both use it.
        var importedTierPrices = new HashSet<string>(StringComparer.Ordinal);
        // Loaded once. Inserted tier prices are appended to this list, so later matches and the
        // cleanup loop see them.
        var existingTierPrices = (await _productService.GetTierPricesByProductAsync(product.Id)).ToList();

        // Ordering by id keeps runs repeatable: when two specific prices resolve to the same tier
        // price, the higher id's values are the ones kept.
        foreach (var specificPrice in specificPrices.OrderBy(item => PrestashopJson.Id(item)))
        {
            var specificPriceId = PrestashopJson.Id(specificPrice);
            var specificPriceKey = PrestashopId.For(PrestashopEntityType.SpecificPrice, specificPriceId);
            var skipReason = GetSkipReason(context, specificPrice, now);
            if (skipReason is not null)
            {
                await SkipSpecificPriceAsync(context, skipReason);
                continue;
            }

            var beginUtc = context.PsDate(specificPrice, "from");
            var endUtc = context.PsDate(specificPrice, "to");
            var isDated = beginUtc.HasValue || endUtc.HasValue;
            // A missing bound counts as open. A price starting tomorrow is not active now; one
            // with no dates is.
            var isNowActive = (beginUtc == null || beginUtc.Value <= now) && (endUtc == null || endUtc.Value >= now);
            var combinationId = PrestashopJson.Long(specificPrice, "id_product_attribute") ?? 0L;
            var groupId = PrestashopJson.Long(specificPrice, "id_group") ?? 0L;
            // Clamped to at least 1, so a missing or zero from_quantity becomes a one-unit tier.
            var minimumQuantity = Math.Max(1, PrestashopJson.Int(specificPrice, "from_quantity") ?? 1);
            if (combinationId > 0)
            {
                // Only reductions that are active now, open-ended, for all customers and single units
                // are written onto the combination.
                if (isNowActive && endUtc == null && groupId == 0 && minimumQuantity <= 1 &&
                    settings.SpecificPriceSaleMode != SpecificPriceSaleMode.TierPricesOnly &&
                    combinations.TryGetValue(combinationId, out var combination))
                {
                    // The combination's own ecotax is used only when positive. For example, price
                    // 20, impact 5, combination ecotax 0 and product ecotax 1 give a regular price
                    // of 26.
                    var combinationEcotax = PrestashopJson.Dec(combination, "ecotax") is > 0m
                        ? PrestashopJson.Dec(combination, "ecotax")!.Value : productEcotax;
                    var combinationImpact = PrestashopJson.Dec(combination, "price") ?? 0m;
                    var combinationRegularPrice = (PrestashopJson.Dec(json, "price") ?? 0m) + combinationImpact + combinationEcotax;
                    var (_, combinationPrice, _) = await GetSpecificPriceAsync(context, specificPrice,
                        combinationRegularPrice, combinationEcotax, taxGroupId, combinationImpact);
                    var attributeCombinationMap = await _services.MapService.GetAsync(context.StoreId,
                        PrestashopId.For(PrestashopEntityType.Combination, combinationId));
                    // The map row must name a ProductAttributeCombination; any other target leaves
                    // the combination null, and the price is skipped.
                    var productAttributeCombination = attributeCombinationMap?.NopEntityName == nameof(ProductAttributeCombination)
                        ? await _productAttributeService.GetProductAttributeCombinationByIdAsync(attributeCombinationMap.NopEntityId)
                        : null;
                    // Only a positive price is written. A zero result, or a missing combination,
                    // falls through to the skip below.
                    if (productAttributeCombination is not null && combinationPrice > 0m)
                    {
                        productAttributeCombination.OverriddenPrice = combinationPrice;
                        await _productAttributeService.UpdateProductAttributeCombinationAsync(productAttributeCombination);
                        // The warning is written once per call, on the first combination price
                        // stored.
                        if (!combinationWarned)
                        {
                            combinationWarned = true;
                            await WarnAsync(context, $"{product.Name} has combination-specific prices. Only reliable reductions without customer, quantity or end-date limits were imported onto combinations.",
                                PrestashopEntityType.SpecificPrice, specificPriceKey, product.Id);
                        }

                        continue;
                    }
                }

                // A dated price for all groups and single units gets the sale reason. Any other
                // combination price, including one that passed every filter but found no target,
                // gets the generic discount reason.
                await SkipSpecificPriceAsync(context, endUtc.HasValue && groupId == 0 && minimumQuantity <= 1
                    ? "temporary combination-specific sale without a combination target"
                    : "combination-specific discount");
                continue;
            }
            var (basePrice, price, hasSalePrice) = await GetSpecificPriceAsync(context, specificPrice,
                regularPrice, productEcotax, taxGroupId);

            // The specific price matching the sale element sets the product itself. OldPrice is
            // set only when a reduction exists, otherwise 0. It is neither a tier price nor
            // counted.
            if (sale.ValueKind == JsonValueKind.Object && PrestashopJson.Id(sale) == specificPriceId)
            {
                salePriceId = specificPriceId;
                product.OldPrice = hasSalePrice ? basePrice : 0m;
                product.Price = price;
                productChanged = true;
                continue;
            }

            // In OldPriceOnly mode, only dated prices for all groups and single units go on to
            // become tier prices.
            if (settings.SpecificPriceSaleMode == SpecificPriceSaleMode.OldPriceOnly)
            {
                if (!isDated || groupId != 0 || minimumQuantity > 1)
                {
                    await SkipSpecificPriceAsync(context, "not the base sale price");
                    continue;
                }
            }

            // Such prices still become tier prices with their own dates; the notice is logged
            // once.
            if (isDated && groupId == 0 && minimumQuantity <= 1)
            {
                await LogOnceAsync(context, "SpecificPrice.TemporarySaleMode",
                    "Non-base Prestashop specific-price sales are imported as time-limited Tier Prices. Set SpecificPriceSaleMode to TierPrices to keep them independent from the product sale period.");
            }

            int? customerRoleId = null;
            if (groupId > 0)
            {
                var roleNopId = await _services.MapService.GetNopIdAsync(context.StoreId,
                    PrestashopId.For(PrestashopEntityType.CustomerGroup, groupId));
                // A group with no mapped customer role cannot be scoped, so the price is skipped
                // rather than opened to everyone.
                if (roleNopId == 0)
                {
                    await SkipSpecificPriceAsync(context, "unknown customer group");
                    continue;
                }

                customerRoleId = roleNopId;
            }

            // The mapped tier price is looked up first. If there is none, an unmapped equal slot
            // (all stores, same role, quantity and dates) is reused instead of inserting a
            // duplicate.
            var tierPriceMap = await _services.MapService.GetAsync(context.StoreId, specificPriceKey);
            var tierPrice = tierPriceMap?.NopEntityName == nameof(TierPrice)
                ? existingTierPrices.FirstOrDefault(item => item.Id == tierPriceMap.NopEntityId)
                : null;
            tierPrice ??= existingTierPrices.FirstOrDefault(item => item.StoreId == 0 &&
                item.CustomerRoleId == customerRoleId && item.Quantity == minimumQuantity &&
                item.StartDateTimeUtc == beginUtc && item.EndDateTimeUtc == endUtc);
            var isNewTierPrice = tierPrice is null;
            tierPrice ??= new TierPrice { ProductId = product.Id };
            // Tier prices are always written for all stores.
            tierPrice.StoreId = 0;
            tierPrice.CustomerRoleId = customerRoleId;
            tierPrice.Quantity = minimumQuantity;
            tierPrice.Price = price;
            tierPrice.StartDateTimeUtc = beginUtc;
            tierPrice.EndDateTimeUtc = endUtc;
            if (isNewTierPrice)
            {
                await _productService.InsertTierPriceAsync(tierPrice);
                // Added so a later specific price with the same slot updates this row instead of
                // inserting another.
                existingTierPrices.Add(tierPrice);
            }
            else
            {
                await _productService.UpdateTierPriceAsync(tierPrice);
            }

            // Keeps the earliest end among imported tier prices. Ends on the 10th and the 5th give
            // the 5th; the sale price's own end is not considered.
            if (endUtc.HasValue && (saleEndUtc is null || endUtc.Value < saleEndUtc.Value))
            {
                saleEndUtc = endUtc;
            }

            // The staging id is the form the cleanup compares against map.PrestashopId.
            importedTierPrices.Add(PrestashopId.StagingId(specificPriceKey));
            var note = $"Quantity {minimumQuantity.ToString(System.Globalization.CultureInfo.InvariantCulture)}, group {groupId.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.TierPrice, specificPriceKey,
                nameof(TierPrice), tierPrice.Id, context.Run.Id, isNewTierPrice, parentNopEntityId: product.Id,
                handle: note);
        }

        // A specific price that disappears in Prestashop must not survive as a stale nopCommerce tier price.
        foreach (var tierPrice in existingTierPrices.ToList())
        {
            // Tier prices without a map row are kept. Mapped ones not imported now, including
            // previously imported prices skipped this time, are deleted with their map row.
            var map = await _services.MapService.GetByNopIdAsync(context.StoreId, PrestashopEntityType.TierPrice, tierPrice.Id);
            if (map is null || importedTierPrices.Contains(map.PrestashopId))
            {
                continue;
            }

            await _productService.DeleteTierPriceAsync(tierPrice);
            await _services.MapService.DeleteAsync(map);
        }

        // The product is saved once, and only when the sale price changed it.
        if (productChanged)
        {
            await _productService.UpdateProductAsync(product);
        }

        // The count covers distinct tier-price keys only, not the sale or combination prices.
        return (salePriceId, importedTierPrices.Count, saleEndUtc);
    }

    protected async Task LogSkippedSpecificPricesAsync(MigrationContext context)
    {
        // Returns quietly when the bag has no reason dictionary or it is empty.
        if (!context.Bag.TryGetValue(SkippedSpecificPricesKey, out var value)
            || value is not Dictionary<string, int> reasons || reasons.Count == 0)
        {
            return;
        }

        // Reasons are listed most frequent first, one "count: reason" per line, under a header
        // giving the total.
        var details = reasons.OrderByDescending(item => item.Value)
            .Select(item => $"{item.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}: {item.Key}");
        await LogAsync(context, MigrationLogLevel.Info,
            $"{reasons.Values.Sum().ToString(System.Globalization.CultureInfo.InvariantCulture)} Prestashop specific price(s) were not imported",
            string.Join(Environment.NewLine, details));
    }

    #endregion

    /// <summary>
    /// Gets the staged id of the product a child row (combination, stock, specific price, customization field) belongs to.
    /// </summary>
    internal static string GetParentProductId(JsonElement child)
    {
        // A row without id_product yields the product key for id 0.
        return PrestashopId.For(PrestashopEntityType.Product, PrestashopJson.Long(child, PrestashopDisplayFields.IdProduct) ?? 0L);
    }
}
