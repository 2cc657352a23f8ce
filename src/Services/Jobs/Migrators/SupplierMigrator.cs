/*
 * Imports Prestashop suppliers as nopCommerce vendors in two phases. ExtractAsync pages through
 * the suppliers resource and stages one row per supplier, keyed by its Prestashop id. LoadAsync
 * hands staged rows to LoadSupplierAsync in batches. That method inserts or updates the vendor,
 * its slug, translations and picture, and stores the update date and content hash in the map, so
 * unchanged suppliers are skipped on later runs. Vendors the plugin did not create keep their
 * name, texts and picture.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Domain.Vendors;
using Nop.Services.Vendors;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates PrestaShop suppliers as the supplier mode says: as nopCommerce vendors, with their
/// slugs, translations and images.
/// </summary>
public class SupplierMigrator : EntityMigratorBase
{
    #region Fields

    protected readonly IVendorService _vendorService;

    #endregion

    #region Ctor

    public SupplierMigrator(MigrationServices services, IVendorService vendorService)
        : base(services)
    {
        _vendorService = vendorService;
    }

    #endregion

    #region Methods

    /// <inheritdoc />
    public override MigrationStepType StepType => MigrationStepType.Suppliers;

    /// <inheritdoc />
    public override async Task ExtractAsync(MigrationContext context)
    {
        // Thrown before BeginExtractAsync, so nothing is staged for an ignored step.
        if (context.Settings.SupplierMode == SupplierMode.Ignore)
            throw new MigrationStepSkippedException("Suppliers are ignored by the supplier mode setting.");

        await BeginExtractAsync(context);
        // The index is the item's position within the page being staged.
        var count = await ExtractPagedAsync(context, PsEndpoints.Suppliers, null, null, context.Settings.PageSize,
            items => Task.FromResult((IList<MigrationStaging>)items.Select((item, index) => NewRow(context, PrestashopEntityType.Supplier,
                PrestashopId.For(PrestashopEntityType.Supplier, PrestashopJson.Id(item)), index: index, raw: item.GetRawText())).ToList()));
        await EndExtractAsync(context, count);
    }

    /// <inheritdoc />
    public override async Task LoadAsync(MigrationContext context)
    {
        await LoadRootsAsync(context, [PrestashopEntityType.Supplier], PrestashopMigrationDefaults.LoadBatchDefault,
            batch => _services.MapService.GetManyAsync(context.StoreId, batch.Select(row => row.PrestashopId)),
            (row, json) => LoadSupplierAsync(context, row, json));
    }

    /// <summary>
    /// Inserts or updates the vendor of one supplier.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="row">The staged supplier.</param>
    /// <param name="json">The supplier.</param>
    protected async Task<LoadResult> LoadSupplierAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        var psId = PrestashopJson.Id(json);
        var name = HtmlHelper.SingleLine(PrestashopJson.Str(json, "name"));
        // An empty name falls back to the id, for example "supplier-7".
        if (string.IsNullOrEmpty(name)) name = $"supplier-{psId}";
        name = CommonHelper.EnsureMaximumLength(name, 400);
        var slug = PrestashopJson.Str(json, "link_rewrite");
        // A blank link_rewrite makes the slug from the name.
        if (string.IsNullOrWhiteSpace(slug)) slug = await _services.SlugHelper.ToSlugAsync(name);
        var updatedOn = context.PsDate(json, "date_upd");
        // The hash of the staged JSON, together with date_upd, lets ShouldUpdate skip unchanged
        // suppliers.
        var hash = MigrationMapService.GetContentHash(row.Json);

        var map = await _services.MapService.GetAsync(context.StoreId, row.PrestashopId);
        var vendor = map is null ? null : await _vendorService.GetVendorByIdAsync(map.NopEntityId);
        // A deleted vendor counts as missing, so a fresh vendor is inserted, while createdByPlugin
        // still comes from the old map row.
        if (vendor?.Deleted == true) vendor = null;
        if (vendor is not null && !ShouldUpdate(context, map, updatedOn, hash)) return LoadResult.Skipped(nopEntityId: vendor.Id);
        // Without a map row the vendor is treated as created by the plugin.
        var createdByPlugin = map?.CreatedByPlugin ?? true;
        var insert = vendor is null;

        // The page size defaults apply to new vendors only.
        vendor ??= new Vendor { PageSize = 6, AllowCustomersToSelectPageSize = true, PageSizeOptions = "6, 3, 9" };
        // Active is set on insert or when overwriting is allowed, and defaults to true when the
        // field is absent.
        if (insert || settings.OverwriteAdminEditableFields) vendor.Active = PrestashopJson.Bool(json, "active", true);
        // Names and meta texts are written only on insert or for plugin-created vendors, so admin
        // edits to other vendors survive.
        if (insert || createdByPlugin)
        {
            vendor.Name = name;
            vendor.Description = HtmlHelper.Sanitize(context.Lang(json, "description"), settings.SanitizeHtml);
            vendor.MetaTitle = CommonHelper.EnsureMaximumLength(context.Lang(json, "meta_title"), 400);
            vendor.MetaDescription = context.Lang(json, "meta_description");
            vendor.MetaKeywords = CommonHelper.EnsureMaximumLength(context.Lang(json, "meta_keywords"), 400);
        }

        if (insert)
        {
            // The map row is saved straight after insert, before slug and images; it is saved
            // again at the end with the update date and hash.
            await _vendorService.InsertVendorAsync(vendor);
            await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.Supplier, row.PrestashopId, nameof(Vendor),
                vendor.Id, context.Run.Id, true, slug);
        }
        else await _vendorService.UpdateVendorAsync(vendor);

        // The slug is ensured on insert, when overwriting, or when the vendor has no active slug
        // at all.
        if (insert || settings.OverwriteAdminEditableFields ||
            string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(vendor.Id, nameof(Vendor), 0)))
            await _services.SlugHelper.EnsureSlugAsync(vendor, slug, name, 0);

        if (insert || createdByPlugin)
        {
            // Each translation language gets the supplier's texts for the matching Prestashop
            // language id, with the same limits as the base fields.
            foreach (var (psLanguageId, language) in LocalizedHelper.GetTranslationLanguages(context))
            {
                await _services.LocalizedHelper.SaveValueAsync(vendor, x => x.Description,
                    HtmlHelper.Sanitize(PrestashopJson.Lang(json, "description", psLanguageId, 0), settings.SanitizeHtml), language.Id);
                await _services.LocalizedHelper.SaveValueAsync(vendor, x => x.MetaTitle, PrestashopJson.Lang(json, "meta_title", psLanguageId, 0), language.Id, value => CommonHelper.EnsureMaximumLength(value, 400));
                await _services.LocalizedHelper.SaveValueAsync(vendor, x => x.MetaDescription, PrestashopJson.Lang(json, "meta_description", psLanguageId, 0), language.Id);
                await _services.LocalizedHelper.SaveValueAsync(vendor, x => x.MetaKeywords, PrestashopJson.Lang(json, "meta_keywords", psLanguageId, 0), language.Id, value => CommonHelper.EnsureMaximumLength(value, 400));
            }

            var pictureId = await SaveObjectImageAsync(context, PrestashopResources.SupplierImages, psId, PrestashopMigrationDefaults.SupplierImageIdPrefix,
                name, PrestashopEntityType.Supplier, row.PrestashopId, vendor.Id, slug);
            // The vendor is saved again only for a positive picture id that differs from the
            // current one.
            if (pictureId > 0 && vendor.PictureId != pictureId)
            {
                vendor.PictureId = pictureId;
                await _vendorService.UpdateVendorAsync(vendor);
            }
        }

        // The final map row keeps the original createdByPlugin flag, so the ownership rules hold
        // on later runs.
        await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.Supplier, row.PrestashopId, nameof(Vendor), vendor.Id,
            context.Run.Id, createdByPlugin, slug, prestashopUpdatedAtUtc: updatedOn, contentHash: hash);

        return insert ? LoadResult.Inserted(vendor.Id) : LoadResult.Updated(vendor.Id);
    }

    #endregion
}
