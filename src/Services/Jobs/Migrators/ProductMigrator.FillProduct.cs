/*
 * Copies one PrestaShop product's JSON onto a nop Product, new or existing, without saving it.
 * Text fields are trimmed to 400 characters or sanitised, prices pass through tax and currency
 * conversion, and tax category and vendor are resolved through the migration map. Stock flags come
 * from the product and the stock row StockRules picks. Source fields with no nop counterpart are
 * gathered into AdminComment as "; key=value" notes. Published and VisibleIndividually, and the
 * creation defaults such as template and warehouse, are only written when isNew is true or, for
 * the first two, when OverwriteAdminEditableFields is set.
 */
using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    /// <summary>
    /// LoadProductAsync passes isNew as true only when no usable product was found, so the entity
    /// is still unsaved and has no Id.
    /// </summary>
    protected async Task FillProductAsync(MigrationContext context, Product product, JsonElement json, bool isNew)
    {
        var settings = context.Settings;
        var psId = PrestashopJson.Id(json);
        var name = HtmlHelper.SingleLine(context.Lang(json, "name"));
        // Falls back to the slug, then to a generated name, so Name is never empty; for example,
        // psId 42 with no name and no slug gives "Product 42".
        if (string.IsNullOrEmpty(name)) name = context.Lang(json, "link_rewrite") ?? $"Product {psId}";

        // When product_type is empty, the type field is used next, then the is_pack and is_bundle
        // flags, and finally "standard". rawType only feeds isVirtual, the pack branch and the
        // admin comment.
        var rawType = PrestashopJson.Str(json, "product_type");
        if (string.IsNullOrEmpty(rawType))
            rawType = PrestashopJson.Str(json, "type")
                      ?? (PrestashopJson.Bool(json, "is_pack") ? "pack"
                        : PrestashopJson.Bool(json, "is_bundle") ? "bundle" : "standard");
        // A virtual product gets IsShipEnabled false further down.
        var isVirtual = PrestashopJson.Bool(json, "is_virtual") || string.Equals(rawType, "virtual", StringComparison.OrdinalIgnoreCase);
        // A missing group reads as 0. That marks the product tax-exempt below and stops
        // ToNopPriceAsync from adding tax.
        var taxGroupId = PrestashopJson.Long(json, "id_tax_rules_group") ?? 0;

        // The null-forgiving operator holds because name cannot be empty at this point.
        product.Name = CommonHelper.EnsureMaximumLength(name, 400)!;
        product.ShortDescription = HtmlHelper.Sanitize(context.Lang(json, "description_short"), settings.SanitizeHtml);
        product.FullDescription = HtmlHelper.Sanitize(context.Lang(json, "description"), settings.SanitizeHtml);
        product.MetaTitle = CommonHelper.EnsureMaximumLength(context.Lang(json, "meta_title"), 400);
        product.MetaDescription = context.Lang(json, "meta_description");
        product.MetaKeywords = CommonHelper.EnsureMaximumLength(context.Lang(json, "meta_keywords"), 400);

        // Limiting this to creation or an explicit overwrite keeps a later run from undoing an
        // admin's publish toggle.
        if (isNew || settings.OverwriteAdminEditableFields) product.Published = IsPublished(context, json);

        // Only the first usable code becomes the GTIN. The other codes come back labelled and are
        // noted in the admin comment.
        var (gtin, barcodes) = GetBarcodes(json);
        product.Sku = CommonHelper.EnsureMaximumLength(HtmlHelper.Code(PrestashopJson.Str(json, "reference")), 400);
        product.ManufacturerPartNumber = CommonHelper.EnsureMaximumLength(HtmlHelper.Code(PrestashopJson.Str(json, "mpn")), 400);
        product.Gtin = CommonHelper.EnsureMaximumLength(gtin, 400);

        // Ecotax is folded into the net price before tax. For example, price 10 and ecotax 0.5
        // give 10.5, which becomes 12.6 under tax-inclusive pricing with a 20% group, before
        // currency conversion.
        var priceNet = (PrestashopJson.Dec(json, "price") ?? 0) + (PrestashopJson.Dec(json, "ecotax") ?? 0);
        product.Price = await ToNopPriceAsync(context, priceNet, taxGroupId);
        product.OldPrice = 0m;
        product.ProductCost = await ToPrimaryAsync(context, PrestashopJson.Dec(json, "wholesale_price") ?? 0);
        product.AdditionalShippingCharge = await ToPrimaryAsync(context, PrestashopJson.Dec(json, "additional_shipping_cost") ?? 0);
        if (taxGroupId > 0)
        {
            // A group that has no map entry yet falls back to the configured DefaultTaxCategoryId.
            var taxCategoryId = await _services.MapService.GetNopIdAsync(context.StoreId,
                PrestashopId.For(PrestashopEntityType.TaxRuleGroup, taxGroupId));
            product.TaxCategoryId = taxCategoryId > 0 ? taxCategoryId : settings.DefaultTaxCategoryId;
            product.IsTaxExempt = false;
        }
        else
        {
            // No tax rule group means no tax category and a tax-exempt product.
            product.TaxCategoryId = 0;
            product.IsTaxExempt = true;
        }

        // This only applies when suppliers are migrated as vendors. An unmapped supplier leaves
        // the current VendorId unchanged.
        if (settings.SupplierMode == SupplierMode.Vendor && (PrestashopJson.Long(json, "id_supplier") ?? 0) > 0)
        {
            var vendorId = await _services.MapService.GetNopIdAsync(context.StoreId,
                PrestashopId.For(PrestashopEntityType.Supplier, PrestashopJson.Long(json, "id_supplier") ?? 0));
            if (vendorId > 0) product.VendorId = vendorId;
        }

        product.IsShipEnabled = !isVirtual;
        if (isNew || settings.OverwriteAdminEditableFields)
            product.VisibleIndividually = !string.Equals(PrestashopJson.Str(json, "visibility"), "none", StringComparison.OrdinalIgnoreCase);
        // Both flags default to true when absent, so a missing field keeps the buy button and the
        // price visible.
        product.DisableBuyButton = !PrestashopJson.Bool(json, "available_for_order", true);
        product.CallForPrice = !PrestashopJson.Bool(json, "show_price", true);
        // A missing, zero or negative minimal_quantity becomes 1.
        product.OrderMinimumQuantity = Math.Max(1, PrestashopJson.Int(json, "minimal_quantity") ?? 1);
        // An existing positive maximum is kept, and 0 becomes 10000; the result is never below the
        // minimum. For example, min 5 with max 0 gives 10000, and min 5 with max 3 gives 5.
        product.OrderMaximumQuantity = Math.Max(product.OrderMinimumQuantity, product.OrderMaximumQuantity > 0 ? product.OrderMaximumQuantity : 10000);
        var lowStock = PrestashopJson.Int(json, "low_stock_threshold") ?? 0;
        product.MinStockQuantity = Math.Max(0, lowStock);
        // The admin threshold is only taken from the shop when it is positive and the alert is
        // enabled; otherwise it is 1.
        product.NotifyAdminForQuantityBelow = lowStock > 0 && PrestashopJson.Bool(json, "low_stock_alert", false) ? lowStock : 1;
        product.LowStockActivity = LowStockActivity.Nothing;

        product.Weight = await GetWeightAsync(context, PrestashopJson.Dec(json, "weight") ?? 0);
        product.Width = await GetDimensionAsync(context, PrestashopJson.Dec(json, "width") ?? 0);
        product.Height = await GetDimensionAsync(context, PrestashopJson.Dec(json, "height") ?? 0);
        // PrestaShop's depth is stored as nop Length.
        product.Length = await GetDimensionAsync(context, PrestashopJson.Dec(json, "depth") ?? 0);

        var availableDate = context.PsDate(json, "available_date");
        var stockRows = GetChildren(PrestashopId.For(PrestashopEntityType.Product, psId), PrestashopEntityType.StockAvailable);
        // The quantity is read from the stock row StockRules.PickStockRow selects. If that row has
        // none, the product's own quantity is used, and then 0.
        var stockQuantity = PrestashopJson.Int(StockRules.PickStockRow(context, stockRows, 0), "quantity")
                      ?? PrestashopJson.Int(json, "quantity") ?? 0;
        // Pre-order needs a future available_date and no stock. For example, a date tomorrow with
        // quantity 0 enables pre-order starting tomorrow, while quantity 3 does not.
        product.AvailableForPreOrder = availableDate.HasValue && availableDate > DateTime.UtcNow && stockQuantity <= 0;
        product.PreOrderAvailabilityStartDateTimeUtc = product.AvailableForPreOrder ? availableDate : null;

        // The comment is rebuilt on every pass and replaces the previous AdminComment completely.
        var comment = new StringBuilder($"Mapped by PrestashopMigration. PsProduct={psId}; type={rawType}");
        // A missing condition also reaches Flag, but Flag drops blank values, so only non-"new"
        // conditions are written.
        if (!string.Equals(PrestashopJson.Str(json, "condition"), "new", StringComparison.OrdinalIgnoreCase)) Flag("condition", PrestashopJson.Str(json, "condition"));
        if (PrestashopJson.Bool(json, "on_sale", false)) Flag("on_sale", "true");
        if (PrestashopJson.Bool(json, "is_new_product", false)) Flag("is_new_product", "true");
        if (!string.IsNullOrWhiteSpace(PrestashopJson.Str(json, "online_only"))) Flag("online_only", PrestashopJson.Str(json, "online_only") + ", additional_delivery_times=" + PrestashopJson.Str(json, "additional_delivery_times"));
        Flag("upc", PrestashopJson.Str(json, "upc"));
        Flag("isbn", PrestashopJson.Str(json, "isbn"));
        foreach (var group in barcodes) comment.Append(" warn=include barcode group ").Append(group);
        if (PrestashopJson.Bool(json, "deferred_stock_policy", false)) Flag("deferred_stock_policy", "true");
        // A pack is stored as a simple product. Its components are listed as
        // "comp_id:comp_quantity" pairs for manual set-up.
        if (string.Equals(rawType, "pack", StringComparison.OrdinalIgnoreCase))
        {
            Flag("warehouse", PrestashopJson.Str(json, "warehouse_reference"));
            var lines = PrestashopJson.Assoc(json, "pack_items").Select(item => PrestashopJson.Str(item, "comp_id") + ":" + PrestashopJson.Str(item, "comp_quantity")).ToList();
            if (lines.Any()) comment.Append(" manual pack configuration required: ").Append(string.Join(",", lines)).Append(';');
        }
        // Any visibility other than "both", including "none", is noted.
        if (!string.Equals(PrestashopJson.Str(json, "visibility"), "both", StringComparison.OrdinalIgnoreCase)) Flag("visibility", PrestashopJson.Str(json, "visibility"));
        Flag("meta_title", context.Lang(json, "meta_title"));
        Flag("meta_description", context.Lang(json, "meta_description"));
        Flag("link_rewrite", context.Lang(json, "link_rewrite"));
        Flag("available_now", context.Lang(json, "available_now"));
        // A label is noted unless it is blank or one of the two excluded values, and it is shown
        // with mpn_inherit.
        if (!string.IsNullOrWhiteSpace(PrestashopJson.Str(json, "label")) && PrestashopJson.Str(json, "label") != "PrestaShop" && PrestashopJson.Str(json, "label") != "WordPress") Flag("ps_label", PrestashopJson.Str(json, "label") + " / " + PrestashopJson.Str(json, "mpn_inherit"));
        product.AdminComment = comment.ToString();
        product.LimitedToStores = settings.LimitToTargetStore;
        // UpdatedOnUtc takes the shop's change date, so it reflects the source rather than the
        // import time when that date exists.
        product.UpdatedOnUtc = context.PsDate(json, "date_upd") ?? DateTime.UtcNow;
        if (isNew)
        {
            product.ProductType = ProductType.SimpleProduct;
            // The template id is cached in the context under a fixed key, so the lookup or insert
            // runs once per run rather than once per product. The first existing ProductTemplate
            // is reused; a default template is inserted only when none exists.
            product.ProductTemplateId = await context.GetOrAddAsync(PrestashopMigrationDefaults.DependencyDefaultTemplateId, async () => await _services.LookupService.GetFirstAsync<ProductTemplate>() is { Id: var id } template ? id : (await _services.DataService.InsertEntityAsync(new ProductTemplate { Name = "Default template", ViewPath = "Product", DisplayOrder = 1, IgnoredProductTypes = 0 })).Id);
            product.AllowCustomerReviews = true;
            product.DisplayStockAvailability = true;
            product.DisplayStockQuantity = false;
            product.AllowBackInStockSubscriptions = false;
            product.MarkAsNew = false;
            product.DisplayOrder = 0;
            product.SubjectToAcl = false;
            product.Deleted = false;
            // A negative configured warehouse id is clamped to 0.
            product.WarehouseId = Math.Max(0, settings.DefaultWarehouseId);
            product.CreatedOnUtc = context.PsDate(json, "date_add") ?? DateTime.UtcNow;
        }

        // The local function writes into the comment builder above and skips null or whitespace
        // values.
        void Flag(string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                comment.Append("; ").Append(key).Append('=').Append(value);
        }
    }
}
