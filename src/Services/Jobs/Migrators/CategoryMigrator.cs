/*
 * Moves PrestaShop categories into nopCommerce in three phases. ExtractAsync stages each API
 * category as a raw JSON row, and LoadAsync turns each staged row into an inserted or updated
 * Category with localized content, slugs, store mapping and image. PostLoadAsync then repairs
 * parent links and may publish a categories menu. Migration maps link each PrestaShop id to its
 * nopCommerce category, and each map's extra JSON keeps the PrestaShop parent id so PostLoadAsync
 * can resolve parents once every category of the run is mapped. Home and Root categories are never
 * created; the Home slugs become redirects instead.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Seo;
using Nop.Services.Catalog;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates PrestaShop categories preserving hierarchy, descriptions, SEO, images, active state and sort order.
/// </summary>
public class CategoryMigrator(MigrationServices services,
    CatalogSettings catalogSettings,
    ICategoryService categoryService,
    ICategoryTemplateService categoryTemplateService,
    MenuHelper menuHelper,
    MigrationRedirectService redirectService) : EntityMigratorBase(services)
{
    protected readonly CatalogSettings _catalogSettings = catalogSettings;
    protected readonly ICategoryService _categoryService = categoryService;
    protected readonly ICategoryTemplateService _categoryTemplateService = categoryTemplateService;
    protected readonly MenuHelper _menuHelper = menuHelper;
    protected readonly MigrationRedirectService _redirectService = redirectService;

    /// <inheritdoc />
    public override MigrationStepType StepType => MigrationStepType.Categories;

    /// <summary>
    /// PrestaShop exposes the Home and Root standard categories through the API.
    /// They must never become visible/editable nopCommerce categories. The migrated
    /// products already carry their real categories, so skipping these gives Shop
    /// deterministic root behavior instead of creating hidden Home/Root rows.
    /// </summary>
    public static bool IsTechnicalCategory(MigrationContext context, long id, JsonElement json = default)
    {
        // A zero or negative id counts as technical. This covers the 0 that GetParentIdAsync
        // passes for a missing id_parent, which then resolves to the configured fallback parent.
        if (id <= 0)
            return true;

        // GetParentIdAsync calls this without JSON, so ValueKind is Undefined there and only the
        // id comparisons apply.
        if (json.ValueKind == JsonValueKind.Object && PrestashopJson.Bool(json, "is_root_category"))
            return true;

        // When context.Shop is null both comparisons are false, so only the id and the
        // is_root_category flag can mark a category technical.
        return id == context.Shop?.HomeCategoryId || id == context.Shop?.RootCategoryId;
    }

    /// <inheritdoc />
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        // Clears this run's earlier staging rows for the step so that re-running extraction does
        // not stage duplicates.
        await _services.StagingService.DeleteStepAsync(context.Run.Id, StepType);

        IList<JsonElement> categories;
        try
        {
            // display joins category translations from the PrestaShop DB (default language), which recovers
            // categories whose XML drops the unavailable name/description. When PrestaShop rejects the
            // display field for any reason other than access, retry with the plain list instead.
            categories = await _services.Source.GetAllAsync(context.Settings, PrestashopResources.Categories, null, context.CancellationToken,
                null, PrestashopDisplay.Categories);
        }
        catch (PrestashopApiException ex) when (!ex.IsForbidden && !ex.IsUnauthorized && !ex.IsDisabled)
        {
            // a reachable-but-sandboxed PrestaShop can also drop the optional category display field.
            await LogAsync(context, MigrationLogLevel.Info, $"PrestaShop rejected the category display join ({ex.Message}); extracting categories without it", null);
            // Rows fetched this way may lack names; LoadCategoryAsync then names them "Category
            // {id}".
            categories = await _services.Source.GetAllAsync(context.Settings, PrestashopResources.Categories, null, context.CancellationToken);
        }

        // Each category is staged with its position in the API result and its raw JSON text, keyed
        // by its PrestaShop category id.
        List<MigrationStaging> rows = categories.Select((item, index) => NewRow(context, PrestashopEntityType.Category,
            PrestashopId.For(PrestashopResources.Categories, PrestashopJson.Id(item)), null, index, item.GetRawText())).ToList();

        // Inserts in fixed-size batches; with a batch size of 500, 1,200 rows would take three
        // inserts of 500, 500 and 200.
        foreach (MigrationStaging[] chunk in rows.Chunk(PrestashopMigrationDefaults.StagingInsertBatch))
            await _services.StagingService.InsertBatchAsync(chunk.ToList());

        // The reported count includes Home/Root rows, which the load phase later skips.
        await EndExtractAsync(context, rows.Count);
    }

    /// <inheritdoc />
    public override async Task LoadAsync(MigrationContext context)
    {
        // Preloads the store's category maps before the per-row loader runs, since it looks up a
        // map for every row.
        await _services.MapService.PreloadAsync(context.StoreId, PrestashopEntityType.Category);

        // Each staged category row is handed to LoadCategoryAsync, in batches of LoadBatchDefault.
        await LoadRootsAsync(context, [PrestashopEntityType.Category], PrestashopMigrationDefaults.LoadBatchDefault, null,
            (row, json) => LoadCategoryAsync(context, row, json));
    }

    /// <inheritdoc />
    public override async Task PostLoadAsync(MigrationContext context)
    {
        // A child may be inserted before its parent exists (the PrestaShop API returns them ordered
        // by id, not tree order). Re-pass once we know every category id so each map resolves its
        // final nopCommerce parent — this just updates the parent on already-created rows.
        int fixedParents = 0;
        // Walks every category map of the store, then filters to the ones this run wrote.
        foreach (MigrationMap map in await _services.MapService.GetByTypeAsync(context.StoreId, PrestashopEntityType.Category))
        {
            // The && binds tighter than ||, so an adopted category (not created by the plugin) is
            // skipped unless admin-editable fields may be overwritten. Maps without extra JSON
            // carry no parent id and are skipped too.
            if (map.RunId != context.Run.Id || string.IsNullOrEmpty(map.ExtraJson) || !map.CreatedByPlugin && !context.Settings.OverwriteAdminEditableFields)
                continue;

            long psParentId;
            // Malformed extra JSON skips the map instead of failing the step; a missing id_parent
            // becomes 0 and resolves to the fallback parent.
            try { psParentId = PrestashopJson.Long(PrestashopJson.Parse(map.ExtraJson), "id_parent") ?? 0; }
            catch (JsonException) { continue; }

            int parentId = await GetParentIdAsync(context, psParentId);

            Category? category = await _categoryService.GetCategoryByIdAsync(map.NopEntityId);
            // Skips missing or deleted categories, parents that are already correct, and a parent
            // equal to the category itself, which would create a self-loop. Example: child 12
            // loaded before parent 9 got the fallback parent; now 9 is mapped, so its nopCommerce
            // id is written here.
            if (category == null || category.Deleted || category.ParentCategoryId == parentId || parentId == category.Id)
                continue;

            category.ParentCategoryId = parentId;
            await _categoryService.UpdateCategoryAsync(category);
            fixedParents++;
        }

        if (fixedParents > 0)
            await LogAsync(context, MigrationLogLevel.Info, $"Reconciled the parent category of {fixedParents:N0} categories");

        // Runs after parents are reconciled, so a published menu sees the final tree.
        await PublishCategoriesMenuAsync(context);
    }

    protected async Task<int> GetParentIdAsync(MigrationContext context, long parentId)
    {
        // A negative setting is clamped to 0, the nopCommerce top level.
        int fallback = Math.Max(0, context.Settings.CategoriesParentCategoryId);
        if (IsTechnicalCategory(context, parentId))
            return fallback;

        int nopParentId = await _services.MapService.GetNopIdAsync(context.StoreId, PrestashopId.For(PrestashopResources.Categories, parentId));
        // An unmapped parent (skipped, failed or not yet loaded) falls back; PostLoadAsync
        // corrects the not-yet-loaded case later.
        return nopParentId > 0 ? nopParentId : fallback;
    }

    protected async Task SaveHomeCategoryRedirectsAsync(MigrationContext context, long psId, JsonElement json)
    {
        // Only the Home category, or one flagged is_shared_home, gets redirects. Root and
        // non-positive ids never do; the && binds tighter than the || before it.
        if (psId <= 0 || psId == context.Shop?.RootCategoryId
            || psId != context.Shop?.HomeCategoryId && !PrestashopJson.Bool(json, "is_shared_home"))
            return;

        int parentId = Math.Max(0, context.Settings.CategoriesParentCategoryId);
        // If the configured parent has no resolvable path, parentId is reset to 0 so the redirect
        // is not tied to a category entity.
        string? target = parentId > 0 ? await _redirectService.GetEntityPathAsync("Category", parentId, 0) : null;
        if (string.IsNullOrEmpty(target))
            parentId = 0;

        // Collects link_rewrite values from all languages, trimmed of spaces and slashes and
        // deduplicated case-insensitively. For example, "home" and " /Home/ " yield a single path.
        var sourcePaths = PrestashopJson.Langs(json, "link_rewrite").Values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim().Trim('/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (!sourcePaths.Any())
            return;

        foreach (string sourcePath in sourcePaths)
        {
            // Builds a source such as "/c/2/home", with the id formatted invariantly so no digit
            // grouping appears. It targets the parent's path, or "/c/" when there is none.
            await _redirectService.UpsertAsync(context.StoreId, "/c/" + psId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + sourcePath,
                string.IsNullOrEmpty(target) ? "/c/" : target,
                RedirectKind.Category, parentId > 0 ? "Category" : null, parentId, 0, context.Run.Id, true);
        }

        // Cleared once after all upserts; the early return above means this only runs when at
        // least one redirect was written.
        await _redirectService.ClearCacheAsync();
    }

    protected async Task PublishCategoriesMenuAsync(MigrationContext context)
    {
        // When the store still holds only its sample data, publish the built-in dropdown menu that
        // displays all categories.
        if (context.Step.Succeeded == 0 || !await _menuHelper.IsEmptyStoreAsync(context.StoreId))
            return;

        var menus = await _menuHelper.GetMenusAsync(Nop.Core.Domain.Menus.MenuType.Dropdown);
        // Picks the first dropdown menu configured to display all categories.
        var categoriesMenu = menus.FirstOrDefault(menu => menu.DisplayAllCategories);
        // Stops when no such menu exists or publishing it reports failure, so no other menu gets
        // unpublished.
        if (categoriesMenu == null || !await _menuHelper.SetPublishedAsync(context.StoreId, context.Run.Id, categoriesMenu, true))
            return;

        await LogAsync(context, MigrationLogLevel.Info, $"Published dropdown menu '{categoriesMenu.Name}' because the sample store menu grid was empty",
            null, PrestashopEntityType.NopMenu, null, categoriesMenu.Id);

        // The other published dropdown menus are unpublished, so the categories menu is the one shown.
        foreach (Nop.Core.Domain.Menus.Menu menu in menus.Where(menu => menu.Id != categoriesMenu.Id && menu.Published))
        {
            // Logs only the menus whose unpublish actually succeeded.
            if (await _menuHelper.SetPublishedAsync(context.StoreId, context.Run.Id, menu, false))
                await LogAsync(context, MigrationLogLevel.Info, $"Unpublished dropdown menu '{menu.Name}' after publishing '{categoriesMenu.Name}'",
                    null, PrestashopEntityType.NopMenu, null, menu.Id);
        }
    }

    protected async Task<LoadResult> LoadCategoryAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        PrestashopMigrationSettings settings = context.Settings;
        long psId = PrestashopJson.Id(json);
        // Technical categories get no category and no map; only their redirects are saved.
        if (IsTechnicalCategory(context, psId, json))
        {
            await SaveHomeCategoryRedirectsAsync(context, psId, json);
            return LoadResult.Skipped("PrestaShop Home/Root technical category", 0);
        }

        // A missing active flag counts as active.
        bool isActive = PrestashopJson.Bool(json, "active", true);
        if (!isActive && !settings.ImportInactiveCategories)
            return LoadResult.Skipped("inactive in PrestaShop", 0);

        // The name is collapsed to one line, defaults to e.g. "Category 12" when empty, and is
        // capped at 400 characters.
        string name = HtmlHelper.SingleLine(context.Lang(json, "name"));
        if (string.IsNullOrEmpty(name))
            name = $"Category {psId}";
        name = CommonHelper.EnsureMaximumLength(name, 400);

        string? slug = context.Lang(json, "link_rewrite");
        DateTime? psDate = context.PsDate(json, "date_upd");
        // The hash of the staged JSON, together with date_upd, lets ShouldUpdate decide whether an
        // already migrated category needs rework.
        string contentHash = MigrationMapService.GetContentHash(row.Json);

        MigrationMap? map = await _services.MapService.GetAsync(context.StoreId, row.PrestashopId);
        Category? existing = map == null ? null : await _categoryService.GetCategoryByIdAsync(map.NopEntityId);

        // A mapped category that was deleted is treated as absent, so a new one is created.
        if (existing?.Deleted ?? false)
            existing = null;

        if (existing != null && !ShouldUpdate(context, map, psDate, contentHash))
            return LoadResult.Skipped(nopEntityId: existing.Id);

        // A category found through its map keeps the map's CreatedByPlugin flag; a category about
        // to be created counts as plugin-created.
        bool isCreatedByPlugin = existing == null || (map?.CreatedByPlugin ?? true);

        // a category created by our own earlier pass is found through its map; otherwise, when enabled,
        // an existing category with the same slug is adopted and marked as not created by the plugin.
        if (existing == null && settings.MatchExistingCategoriesBySlug && !string.IsNullOrWhiteSpace(slug))
        {
            // The slug is trimmed and lowercased before lookup, and only a URL record belonging to
            // a Category is adopted. An adopted category keeps its name, description and SEO
            // fields.
            UrlRecord? urlRecord = await _services.UrlRecordService.GetBySlugAsync(slug.Trim().ToLowerInvariant());
            if (urlRecord?.EntityName == "Category")
            {
                existing = await _categoryService.GetCategoryByIdAsync(urlRecord.EntityId);
                if (existing?.Deleted ?? false)
                    existing = null;

                if (existing != null)
                    isCreatedByPlugin = false;
            }
        }

        bool isNew = existing == null;
        DateTime now = DateTime.UtcNow;

        if (existing == null)
        {
            // New categories get the first category template (or 0), the catalog default page size
            // (or 6) and the page-size options (or "6, 3, 9"). CreatedOnUtc comes from date_add,
            // or now.
            existing = new Category
            {
                CategoryTemplateId = (await _categoryTemplateService.GetAllCategoryTemplatesAsync()).FirstOrDefault()?.Id ?? 0,
                PageSize = _catalogSettings.DefaultCategoryPageSize > 0 ? _catalogSettings.DefaultCategoryPageSize : 6,
                AllowCustomersToSelectPageSize = true,
                PageSizeOptions = string.IsNullOrEmpty(_catalogSettings.DefaultCategoryPageSizeOptions)
                    ? "6, 3, 9"
                    : _catalogSettings.DefaultCategoryPageSizeOptions,
                CreatedOnUtc = context.PsDate(json, "date_add") ?? now,
            };
        }

        long psParentId = PrestashopJson.Long(json, "id_parent") ?? 0;

        // Parent, display order and published state are written only for new categories or when
        // overwriting is enabled. A child loaded before its parent gets the fallback here.
        if (isNew || settings.OverwriteAdminEditableFields)
            existing.ParentCategoryId = await GetParentIdAsync(context, psParentId);

        if (isNew || settings.OverwriteAdminEditableFields)
        {
            // Without a position, the staging row's sort order is used.
            existing.DisplayOrder = PrestashopJson.Int(json, "position") ?? row.SortOrder;
            existing.Published = isActive;
        }

        // Content fields are written only to new or plugin-created categories, never to adopted
        // ones.
        if (isNew || isCreatedByPlugin)
        {
            existing.Name = name;
            existing.Description = GetDescription(context, json, context.DefaultPsLanguageId);
            existing.MetaTitle = CommonHelper.EnsureMaximumLength(context.Lang(json, "meta_title"), 400);
            existing.MetaDescription = context.Lang(json, "meta_description");
            existing.MetaKeywords = CommonHelper.EnsureMaximumLength(context.Lang(json, "meta_keywords"), 400);
            existing.LimitedToStores = settings.LimitToTargetStore;
        }

        // UpdatedOnUtc is always refreshed, even on adopted categories.
        existing.UpdatedOnUtc = psDate ?? now;

        if (isNew)
        {
            await _categoryService.InsertCategoryAsync(existing);
            // Maps the new category immediately after insert, before slugs, translations and the
            // image. The date and content hash are written only by the final map save.
            await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.Category, row.PrestashopId,
                "Category", existing.Id, context.Run.Id, true, slug ?? string.Empty, 0, null, null);
        }
        else
        {
            await _categoryService.UpdateCategoryAsync(existing);
        }

        // an existing category keeps its slug unless overwriting is enabled or it has no active slug yet.
        if (isNew || settings.OverwriteAdminEditableFields || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(existing.Id, "Category")))
            await _services.SlugHelper.EnsureSlugAsync(existing, slug, name);

        // Store mapping runs for every loaded category, whether new, plugin-created or adopted.
        await SaveStoreMappingAsync(context, existing);

        // For a new category — or one this plugin created and may edit — copy every translation
        // language value as localized nopCommerce content, then the localized slugs and the image.
        if (isNew || isCreatedByPlugin)
        {
            // Writes one set of localized values per mapped translation language, using the
            // PrestaShop language id to read the JSON.
            foreach ((int psLangId, Nop.Core.Domain.Localization.Language language) in LocalizedHelper.GetTranslationLanguages(context))
            {
                await _services.LocalizedHelper.SaveValueAsync(existing, c => c.Name,
                    PrestashopJson.Lang(json, "name", psLangId),
                    language.Id, value => CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(value), 400));

                await _services.LocalizedHelper.SaveValueAsync(existing, c => c.Description,
                    GetDescription(context, json, psLangId),
                    language.Id);

                await _services.LocalizedHelper.SaveValueAsync(existing, c => c.MetaTitle,
                    PrestashopJson.Lang(json, "meta_title", psLangId),
                    language.Id, value => CommonHelper.EnsureMaximumLength(value, 400));

                await _services.LocalizedHelper.SaveValueAsync(existing, c => c.MetaDescription,
                    PrestashopJson.Lang(json, "meta_description", psLangId),
                    language.Id);

                await _services.LocalizedHelper.SaveValueAsync(existing, c => c.MetaKeywords,
                    PrestashopJson.Lang(json, "meta_keywords", psLangId),
                    language.Id, value => CommonHelper.EnsureMaximumLength(value, 400));
            }

            await _services.LocalizedHelper.SaveAllSlugsAsync(context, existing, json, "link_rewrite", "name");

            // link the PrestaShop category image.
            int categoryPictureId = await SaveObjectImageAsync(context, PrestashopResources.CategoryImages, psId,
                PrestashopMigrationDefaults.CategoryImageIdPrefix, name,
                PrestashopEntityType.Category, row.PrestashopId, existing.Id, slug);

            // The category is updated a second time only when the linked picture id changed.
            if (categoryPictureId > 0 && existing.PictureId != categoryPictureId)
            {
                existing.PictureId = categoryPictureId;
                await _categoryService.UpdateCategoryAsync(existing);
            }
        }

        // PostLoadAsync reads id_parent from this extra JSON to reconcile parents.
        JsonObject mapExtra = new()
        {
            ["id_parent"] = psParentId,
            ["id_shop_default"] = PrestashopJson.Int(json, "id_shop_default"),
        };

        // Stores the final map with the adoption flag, date and hash, so an adopted category stays
        // marked as not created by the plugin.
        await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.Category, row.PrestashopId,
            "Category", existing.Id, context.Run.Id, isCreatedByPlugin, slug ?? string.Empty, 0, psDate, contentHash,
            mapExtra.ToJsonString());

        return isNew ? LoadResult.Inserted(existing.Id) : LoadResult.Updated(existing.Id);
    }

    protected static string GetDescription(MigrationContext context, JsonElement json, int languageId)
    {
        // Reads the description and short description for the given PrestaShop language.
        string description = PrestashopJson.Lang(json, "description", languageId);
        string shortDescription = PrestashopJson.Lang(json, "short_description", languageId);

        // A whitespace-only short description is ignored. Otherwise it is appended without a
        // separator, so "<p>A</p>" and "<p>B</p>" give "<p>A</p><p>B</p>", which is then sanitized
        // according to the SanitizeHtml setting.
        if (!string.IsNullOrWhiteSpace(shortDescription))
            description = (description ?? string.Empty) + shortDescription;

        return HtmlHelper.Sanitize(description, context.Settings.SanitizeHtml);
    }
}
