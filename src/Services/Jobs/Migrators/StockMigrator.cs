/*
 * Copies PrestaShop stock_availables quantities and out-of-stock behaviour onto nopCommerce
 * products and attribute combinations that were already migrated, and holds the stock rules that
 * product migration also uses. StockMigrator extracts raw rows into staging only when the run has
 * no Products step. It then loads them in batches: each batch first requests the map entries it
 * needs, then each row is resolved to its product or combination and written only when quantity or
 * backorder setting differs. StockRules picks the target shop, chooses between several rows for
 * one item, converts out_of_stock into nopCommerce backorder flags and sets a product's inventory
 * fields.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Loads combination-specific stock from stock_availables rows that were skipped during product migration.
/// Requires products (and their map rows) to exist already.
/// </summary>
public class StockMigrator : EntityMigratorBase
{
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;

    public StockMigrator(MigrationServices services, IProductAttributeService productAttributeService, IProductService productService)
        : base(services)
    {
        _productAttributeService = productAttributeService;
        _productService = productService;
    }

    public override MigrationStepType StepType => MigrationStepType.Stock;

    public override async Task ExtractAsync(MigrationContext context)
    {
        // When the run also contains the Products step, this step reports itself skipped instead
        // of extracting the same rows a second time.
        if (MigrationRunService.HasStep(context.Run, MigrationStepType.Products))
            throw new MigrationStepSkippedException("stock_availables were extracted during the products step.");

        await BeginExtractAsync(context);

        // A page size setting of 0 or below becomes 1, and anything above MaxPageSize is capped at
        // that limit.
        var pageSize = Math.Clamp(context.Settings.PageSize, 1, PrestashopMigrationDefaults.MaxPageSize);
        // Each staged row is keyed by its stock_available id and keeps its index within the page
        // and its raw JSON, which the load phase parses again.
        var count = await ExtractPagedAsync(
            context,
            PrestashopResources.StockAvailables,
            null,
            null,
            pageSize,
            items => Task.FromResult<IList<MigrationStaging>>(
                items.Select((item, index) => NewRow(context, PrestashopEntityType.StockAvailable,
                    PrestashopId.For(PrestashopEntityType.StockAvailable, PrestashopJson.Id(item)), null, index, item.GetRawText())).ToList()));

        await EndExtractAsync(context, count);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        await LoadRootsAsync(context, new[] { PrestashopEntityType.StockAvailable }, PrestashopMigrationDefaults.LoadBatchDefault,
            async batch =>
            {
                var batchItems = batch.Select(row => PrestashopJson.Parse(row.Json)).ToList();
                // Requests map entries for every product id and every non-zero combination id in
                // the batch, deduplicated so that rows sharing a product ask for it once.
                await _services.MapService.GetManyAsync(context.StoreId, batchItems
                    .Select(item => PrestashopId.For(PrestashopEntityType.Product, PrestashopJson.Long(item, "id_product") ?? 0))
                    .Concat(batchItems
                        .Where(item => (PrestashopJson.Long(item, "id_product_attribute") ?? 0) > 0)
                        .Select(item => PrestashopId.For(PrestashopEntityType.Combination, PrestashopJson.Long(item, "id_product_attribute") ?? 0)))
                    .Distinct()
                    .ToList());
            },
            (row, json) => LoadStockAsync(context, row, json));
    }

    protected async Task<LoadResult> LoadStockAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        // Missing fields read as 0. Product 0 leads to the parent-not-migrated skip, combination 0
        // marks a product-level row, and shop 0 is not tied to a shop and passes the filter.
        var productPsId = PrestashopJson.Long(json, "id_product") ?? 0;
        var combinationPsId = PrestashopJson.Long(json, "id_product_attribute") ?? 0;
        var quantity = PrestashopJson.Int(json, "quantity") ?? 0;
        var shopId = PrestashopJson.Long(json, "id_shop") ?? 0;
        // Example: with target shop 1, a row with id_shop 2 is skipped, while rows with id_shop 0
        // or 1 are processed.
        if (shopId > 0 && shopId != StockRules.GetTargetShopId(context))
            return LoadResult.Skipped("Stock row of another PrestaShop shop.");

        var productMap = productPsId > 0
            ? await _services.MapService.GetAsync(context.StoreId, PrestashopId.For(PrestashopEntityType.Product, productPsId))
            : null;
        var product = productMap is null ? null : await _productService.GetProductByIdAsync(productMap.NopEntityId);
        if (product is null || product.Deleted)
            return LoadResult.Skipped("Parent product not migrated.");

        if (product.ManageInventoryMethod == ManageInventoryMethod.DontManageStock)
            return LoadResult.Skipped("Product does not manage stock.", product.Id);

        if (combinationPsId > 0)
        {
            var combinationMap = await _services.MapService.GetAsync(context.StoreId, PrestashopId.For(PrestashopEntityType.Combination, combinationPsId));
            // The map entry is used only when it points to a ProductAttributeCombination. Any
            // other entity name is treated as not migrated.
            var combination = combinationMap?.NopEntityName == nameof(ProductAttributeCombination)
                ? await _productAttributeService.GetProductAttributeCombinationByIdAsync(combinationMap.NopEntityId)
                : null;
            if (combination is null)
                return LoadResult.Skipped("Combination not migrated.");

            var allowOutOfStockOrders = StockRules.AllowsOutOfStockOrders(context, json);
            // Skipping unchanged combinations avoids both an update and an empty history entry.
            if (combination.StockQuantity == quantity && combination.AllowOutOfStockOrders == allowOutOfStockOrders)
                return LoadResult.Skipped("Already synchronized.", combination.Id);

            var oldQuantity = combination.StockQuantity;
            combination.StockQuantity = quantity;
            combination.AllowOutOfStockOrders = allowOutOfStockOrders;
            await _productAttributeService.UpdateProductAttributeCombinationAsync(combination);
            // The history entry records the delta and the new balance, for example old 5 and new 8
            // gives +3 with balance 8. It uses warehouse 0 and the combination id. A change to the
            // backorder flag alone writes no history.
            if (quantity != oldQuantity)
                await _productService.AddStockQuantityHistoryEntryAsync(product, quantity - oldQuantity, quantity, 0,
                    "PrestaShop migration", combination.Id);

            return LoadResult.Updated(combination.Id);
        }

        // A product-level row is ignored for products that track stock per combination, because
        // their quantities live on the combinations.
        if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStockByAttributes)
            return LoadResult.Skipped("Product manages stock by attributes.", product.Id);

        var backorderMode = StockRules.GetBackorderMode(context, json);
        if (product.StockQuantity == quantity && product.BackorderMode == backorderMode)
            return LoadResult.Skipped("Already synchronized.", product.Id);

        var previousQuantity = product.StockQuantity;
        product.StockQuantity = quantity;
        product.BackorderMode = backorderMode;
        await _productService.UpdateProductAsync(product);
        if (quantity != previousQuantity)
            await _productService.AddStockQuantityHistoryEntryAsync(product, quantity - previousQuantity, quantity, product.WarehouseId, "PrestaShop migration");

        return LoadResult.Updated(product.Id);
    }
}

/// <summary>
/// Shared rules for interpreting PrestaShop stock rows.
/// </summary>
public static class StockRules
{
    /// <summary>Resolves the PrestaShop shop to import from (from settings or detection).</summary>
    public static long GetTargetShopId(MigrationContext context)
    {
        // A positive ShopId setting wins. Otherwise the lowest detected shop id is used, or 1 when
        // shop data or its shop list is absent or empty.
        if (context.Settings.ShopId > 0)
            return context.Settings.ShopId;

        return context.Shop?.Shops.OrderBy(shop => shop.Id).FirstOrDefault()?.Id ?? 1;
    }

    /// <summary>
    /// Picks the stock row for a product or combination: exact shop match first, then the
    /// portal-wide (id_shop = 0) row, then any remaining row.
    /// </summary>
    public static JsonElement PickStockRow(MigrationContext context, IList<JsonElement> stockRows, long combinationId)
    {
        // Keeps only rows for the requested combination, where 0 means the product itself. With no
        // rows, the default JsonElement (ValueKind Undefined) is returned, and callers test for
        // that.
        var rows = stockRows.Where(row => (PrestashopJson.Long(row, "id_product_attribute") ?? 0) == combinationId).ToList();
        if (rows.Count <= 1)
            return rows.FirstOrDefault();

        var shopId = GetTargetShopId(context);
        var exact = rows.FirstOrDefault(row => (PrestashopJson.Long(row, "id_shop") ?? 0) == shopId);
        // FirstOrDefault over a JsonElement struct yields an Undefined element when nothing
        // matches, so the Object check tells a real match apart.
        if (exact.ValueKind == JsonValueKind.Object)
            return exact;

        var groupWide = rows.FirstOrDefault(row => (PrestashopJson.Long(row, "id_shop") ?? 0) == 0);
        return groupWide.ValueKind == JsonValueKind.Object ? groupWide : rows[0];
    }

    /// <summary>Whether a PS row allows purchases when out of stock.</summary>
    public static bool AllowsOrdersWhenOutOfStock(MigrationContext context, JsonElement stockRow)
    {
        // A missing row or missing out_of_stock field counts as 2. Value 1 allows orders, 2 defers
        // to the shop default, and any other value, such as 0, denies them.
        var outOfStock = stockRow.ValueKind == JsonValueKind.Object ? PrestashopJson.Int(stockRow, "out_of_stock") ?? 2 : 2;
        return outOfStock == 1 || (outOfStock == 2 && context.Shop?.OutOfStockDefault == 1);
    }

    /// <summary>
    /// Whether the out-of-stock setting maps to sellable backorder settings in nopCommerce.
    /// This follows the source PrestaShop row only when the target switch is enabled.
    /// </summary>
    public static bool AllowsOutOfStockOrders(MigrationContext context, JsonElement stockRow) =>
        context.Settings.AllowBackordersForAllowOrders && AllowsOrdersWhenOutOfStock(context, stockRow);

    /// <summary>
    /// With the AllowBackordersForAllowOrders switch off, every row maps to NoBackorders, whatever
    /// its out_of_stock value.
    /// </summary>
    public static BackorderMode GetBackorderMode(MigrationContext context, JsonElement stockRow) =>
        AllowsOutOfStockOrders(context, stockRow) ? BackorderMode.AllowQtyBelow0 : BackorderMode.NoBackorders;

    /// <summary>
    /// Applies the default-shop stock row to a product: shop switch → portal-wide (id_shop = 0) →
    /// first row.
    /// </summary>
    public static async Task ApplyToProductAsync(MigrationContext context, IProductService productService, Product product,
        IList<JsonElement> stockRows, bool withCombinations)
    {
        var settings = context.Settings;
        product.UseMultipleWarehouses = false;
        // The product is bound to a single warehouse, and a negative default warehouse setting is
        // clamped to 0.
        product.WarehouseId = Math.Max(0, settings.DefaultWarehouseId);

        // Only an explicit false from detected shop data disables tracking. When shop data is
        // null, stock is still managed below.
        if (context.Shop is { StockManagement: false })
        {
            // Stock management is disabled in the source shop: inventory is not tracked.
            product.ManageInventoryMethod = ManageInventoryMethod.DontManageStock;
            product.BackorderMode = BackorderMode.NoBackorders;
            return;
        }

        // Returns before any stock row is read, so no quantity or history entry is written for the
        // parent product.
        if (withCombinations)
        {
            // Stock is tracked per combination; the parent product keeps no stock of its own.
            product.ManageInventoryMethod = ManageInventoryMethod.ManageStockByAttributes;
            product.BackorderMode = BackorderMode.NoBackorders;
            product.AllowAddingOnlyExistingAttributeCombinations = true;
            product.StockQuantity = 0;
            return;
        }

        var selected = PickStockRow(context, stockRows, 0);
        var quantity = selected.ValueKind == JsonValueKind.Object ? PrestashopJson.Int(selected, "quantity") ?? 0 : 0;

        // A product that did not previously manage stock counts as having 0. For example, a newly
        // tracked product with quantity 12 logs +12.
        var oldQuantity = product.ManageInventoryMethod == ManageInventoryMethod.ManageStock ? product.StockQuantity : 0;
        product.ManageInventoryMethod = ManageInventoryMethod.ManageStock;
        product.BackorderMode = GetBackorderMode(context, selected);
        product.StockQuantity = quantity;
        // The product fields are changed only in memory here. This method writes the history entry
        // but does not call UpdateProductAsync, so saving the product is up to the caller.
        if (quantity != oldQuantity)
            await productService.AddStockQuantityHistoryEntryAsync(product, quantity - oldQuantity, quantity, product.WarehouseId,
                "PrestaShop migration");
    }
}
