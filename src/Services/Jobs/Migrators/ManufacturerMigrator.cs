/*
 * Migrates Prestashop manufacturers into nopCommerce in two phases: extraction pages manufacturer
 * records from the Prestashop endpoint into staging rows that keep their raw JSON, and loading
 * turns each staged row into an inserted or updated Manufacturer. Loading finds any existing
 * mapping by store and Prestashop id, skips the row when ShouldUpdate declines, and can match an
 * existing manufacturer by name. It then writes core fields, slug, store mapping, translations and
 * picture. On insert the mapping is saved right after the insert and saved again at the end with
 * the update date and content hash, which ShouldUpdate receives on later loads.
 */
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Services.Catalog;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public class ManufacturerMigrator : EntityMigratorBase
{
    protected readonly CatalogSettings _catalogSettings;
    protected readonly IManufacturerService _manufacturerService;
    protected readonly IManufacturerTemplateService _manufacturerTemplateService;

    public ManufacturerMigrator(
        MigrationServices services,
        CatalogSettings catalogSettings,
        IManufacturerService manufacturerService,
        IManufacturerTemplateService manufacturerTemplateService)
        : base(services)
    {
        _catalogSettings = catalogSettings;
        _manufacturerService = manufacturerService;
        _manufacturerTemplateService = manufacturerTemplateService;
    }

    public override MigrationStepType StepType => MigrationStepType.Manufacturers;

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        // Each item of a page becomes a staging row whose index is its position within that page
        // and whose raw JSON text is kept for the load step; the total row count goes to
        // EndExtractAsync.
        var count = await ExtractPagedAsync(context, PsEndpoints.Manufacturers, null, null, context.Settings.PageSize, items => Task.FromResult((IList<MigrationStaging>)items.Select((item, index) => NewRow(context, PrestashopEntityType.Manufacturer, PrestashopId.For(PrestashopEntityType.Manufacturer, PrestashopJson.Id(item)), index: index, raw: item.GetRawText())).ToList()));
        await EndExtractAsync(context, count);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // Manufacturer staging rows are processed in batches of LoadBatchDefault, fetching the
        // mappings for each batch in one call, and each row with its parsed JSON is handed to
        // LoadManufacturerAsync.
        await LoadRootsAsync(context, [PrestashopEntityType.Manufacturer], PrestashopMigrationDefaults.LoadBatchDefault, batch => _services.MapService.GetManyAsync(context.StoreId, batch.Select(row => row.PrestashopId)), (row, json) => LoadManufacturerAsync(context, row, json));
    }

    protected async Task<LoadResult> LoadManufacturerAsync(MigrationContext context, MigrationStaging row, System.Text.Json.JsonElement json)
    {
        var settings = context.Settings;
        var psId = PrestashopJson.Id(json);
        var name = HtmlHelper.SingleLine(PrestashopJson.Str(json, "name"));
        // A blank name gets a fallback built from the Prestashop id, e.g. id 17 gives
        // "manufacturer-17", and the name is then cut to 400 characters.
        if (string.IsNullOrEmpty(name)) name = $"manufacturer-{psId}";
        name = CommonHelper.EnsureMaximumLength(name, 400);
        var slug = PrestashopJson.Str(json, "link_rewrite");
        if (string.IsNullOrWhiteSpace(slug)) slug = await _services.SlugHelper.ToSlugAsync(name);
        var updatedOn = context.PsDate(json, "date_upd");
        var hash = MigrationMapService.GetContentHash(row.Json);
        var map = await _services.MapService.GetAsync(context.StoreId, row.PrestashopId);
        var manufacturer = map is null ? null : await _manufacturerService.GetManufacturerByIdAsync(map.NopEntityId);
        // A mapping that points to a missing or soft-deleted manufacturer counts as no match, so a
        // new manufacturer is created.
        if (manufacturer?.Deleted == true) manufacturer = null;
        // The row is skipped only for an existing manufacturer that ShouldUpdate rejects, and the
        // skip still reports that manufacturer's id.
        if (manufacturer is not null && !ShouldUpdate(context, map, updatedOn, hash)) return LoadResult.Skipped(nopEntityId: manufacturer.Id);
        // Without a mapping this defaults to true; it decides whether name, description, meta
        // fields, store limiting, translations and picture may be overwritten.
        var createdByPlugin = map?.CreatedByPlugin ?? true;
        if (manufacturer is null && settings.MatchExistingManufacturersByName)
        {
            var all = await _manufacturerService.GetAllManufacturersAsync(name, pageIndex: 0, pageSize: int.MaxValue, showHidden: true);
            // Of the search results, only a non-deleted manufacturer whose name matches exactly,
            // ignoring case, is taken; one found this way without a mapping keeps its own content,
            // since createdByPlugin becomes false.
            manufacturer = all.FirstOrDefault(item => !item.Deleted && string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            if (manufacturer is not null && map is null) createdByPlugin = false;
        }
        var insert = manufacturer is null;
        var now = DateTime.UtcNow;
        if (manufacturer is null)
        {
            // A new manufacturer takes the first template (or 0 when none exist) and the catalog
            // page-size defaults, falling back to 6 and "3, 6, 9"; its creation date comes from
            // date_add, else the current time.
            var templates = await _manufacturerTemplateService.GetAllManufacturerTemplatesAsync();
            manufacturer = new Manufacturer
            {
                ManufacturerTemplateId = templates.FirstOrDefault()?.Id ?? 0,
                PageSize = _catalogSettings.DefaultManufacturerPageSize > 0 ? _catalogSettings.DefaultManufacturerPageSize : 6,
                AllowCustomersToSelectPageSize = true,
                PageSizeOptions = string.IsNullOrEmpty(_catalogSettings.DefaultManufacturerPageSizeOptions) ? "3, 6, 9" : _catalogSettings.DefaultManufacturerPageSizeOptions,
                CreatedOnUtc = context.PsDate(json, "date_add") ?? now
            };
        }
        // When "active" is absent the manufacturer is published.
        if (insert || settings.OverwriteAdminEditableFields) manufacturer.Published = PrestashopJson.Bool(json, "active", true);
        if (insert || createdByPlugin)
        {
            manufacturer.Name = name;
            manufacturer.Description = GetDescription(context, json, context.DefaultPsLanguageId);
            manufacturer.MetaTitle = CommonHelper.EnsureMaximumLength(context.Lang(json, "meta_title"), 400);
            manufacturer.MetaDescription = context.Lang(json, "meta_description");
            manufacturer.MetaKeywords = CommonHelper.EnsureMaximumLength(context.Lang(json, "meta_keywords"), 400);
            manufacturer.LimitedToStores = settings.LimitToTargetStore;
        }
        manufacturer.UpdatedOnUtc = updatedOn ?? now;
        if (insert)
        {
            await _manufacturerService.InsertManufacturerAsync(manufacturer);
            // The mapping links the Prestashop id to the new id before the slug, store,
            // translation and image steps run.
            await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.Manufacturer, row.PrestashopId, PrestashopMigrationDefaults.ManufacturerEntityName, manufacturer.Id, context.Run.Id, true, slug ?? string.Empty);
        }
        else await _manufacturerService.UpdateManufacturerAsync(manufacturer);
        var savedSlug = slug;
        var ensureSlug = insert || settings.OverwriteAdminEditableFields;
        // When an update may not overwrite admin fields, a slug is still ensured if the
        // manufacturer has no active slug for language 0.
        if (!ensureSlug) ensureSlug = string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(manufacturer.Id, PrestashopMigrationDefaults.ManufacturerEntityName, 0));
        if (ensureSlug) savedSlug = await _services.SlugHelper.EnsureSlugAsync(manufacturer, slug, name, 0);
        await SaveStoreMappingAsync(context, manufacturer);
        if (insert || createdByPlugin)
        {
            // Each translation language gets its own description and meta values, with MetaTitle
            // and MetaKeywords cut to 400 characters.
            foreach (var (psLanguageId, language) in LocalizedHelper.GetTranslationLanguages(context))
            {
                await _services.LocalizedHelper.SaveValueAsync(manufacturer, x => x.Description, GetDescription(context, json, psLanguageId), language.Id);
                await _services.LocalizedHelper.SaveValueAsync(manufacturer, x => x.MetaTitle, PrestashopJson.Lang(json, "meta_title", psLanguageId, 0), language.Id, value => CommonHelper.EnsureMaximumLength(value, 400));
                await _services.LocalizedHelper.SaveValueAsync(manufacturer, x => x.MetaDescription, PrestashopJson.Lang(json, "meta_description", psLanguageId, 0), language.Id);
                await _services.LocalizedHelper.SaveValueAsync(manufacturer, x => x.MetaKeywords, PrestashopJson.Lang(json, "meta_keywords", psLanguageId, 0), language.Id, value => CommonHelper.EnsureMaximumLength(value, 400));
            }
        }
        if (insert || createdByPlugin)
        {
            var pictureId = await SaveObjectImageAsync(context, "manufacturers", psId, PrestashopMigrationDefaults.ManufacturerImageIdPrefix, name, PrestashopEntityType.Manufacturer, row.PrestashopId, manufacturer.Id);
            // The manufacturer is updated a second time only when a positive picture id differs
            // from the current one.
            if (pictureId > 0 && manufacturer.PictureId != pictureId)
            {
                manufacturer.PictureId = pictureId;
                await _manufacturerService.UpdateManufacturerAsync(manufacturer);
            }
        }
        // The final mapping save keeps the source slug when there is one, otherwise the ensured
        // slug, together with the update date and content hash.
        await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.Manufacturer, row.PrestashopId, PrestashopMigrationDefaults.ManufacturerEntityName, manufacturer.Id, context.Run.Id, createdByPlugin, slug ?? savedSlug ?? string.Empty, prestashopUpdatedAtUtc: updatedOn, contentHash: hash);
        return insert ? LoadResult.Inserted(manufacturer.Id) : LoadResult.Updated(manufacturer.Id);
    }

    /// <summary>
    /// The resumo_home value is placed before the description: e.g. resumo "Short" and description
    /// "&lt;p&gt;Long&lt;/p&gt;" give "&lt;p&gt;Short&lt;/p&gt;&lt;p&gt;Long&lt;/p&gt;", because a
    /// resumo not starting with '&lt;' is wrapped in a paragraph. A blank resumo leaves only the
    /// description, and the result is passed through HtmlHelper.Sanitize with the SanitizeHtml
    /// setting.
    /// </summary>
    protected static string GetDescription(MigrationContext context, System.Text.Json.JsonElement json, int languageId)
    {
        var resumo = PrestashopJson.Lang(json, "resumo_home", languageId);
        var description = PrestashopJson.Lang(json, "description", languageId);
        return HtmlHelper.Sanitize(string.IsNullOrWhiteSpace(resumo) ? description : (resumo.TrimStart().StartsWith('<') ? resumo : "<p>" + resumo + "</p>") + (description ?? string.Empty), context.Settings.SanitizeHtml);
    }
}
