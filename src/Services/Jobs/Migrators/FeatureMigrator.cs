/*
 * Copies product features and their values from the PrestaShop source into nopCommerce
 * specification attributes and options, going through a staging table. ExtractAsync stages every
 * feature and value as raw JSON, and each value row points to its parent feature. LoadAsync then
 * reads the feature rows in batches and collects the value rows for each batch. LoadFeatureAsync
 * matches each feature to an attribute by its saved map entry, then by name, or creates one. It
 * then does the same for each value, and records every outcome in the map service so later runs
 * can find or skip it.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
///     Migrates specification attributes (product features) and their predefined values.
/// </summary>
public class FeatureMigrator : EntityMigratorBase
{
    /// <summary>
    ///     Map entity name used for custom feature values.
    /// </summary>
    public const string CustomValueEntityName = nameof(SpecificationAttribute);

    protected readonly ISpecificationAttributeService _specificationAttributeService;

    /// <summary>
    ///     Initializes a new instance of the <see cref="FeatureMigrator" /> class.
    /// </summary>
    /// <param name="services">The shared services container for this migration.</param>
    /// <param name="specificationAttributeService">Service for specification attributes.</param>
    public FeatureMigrator(MigrationServices services, ISpecificationAttributeService specificationAttributeService) :
        base(services)
    {
        _specificationAttributeService = specificationAttributeService;
    }

    /// <summary>
    ///     Gets the migration step type handled by this migrator.
    /// </summary>
    public override MigrationStepType StepType => MigrationStepType.Features;

    /// <summary>
    ///     Extracts features and feature values into the staging table.
    /// </summary>
    /// <param name="context">Mutable context for the current run.</param>
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        // Clears this run's earlier staging rows for the step so that running extraction again
        // does not stage duplicates.
        await _services.StagingService.DeleteStepAsync(context.Run.Id, StepType);

        var features = await _services.Source.GetAllAsync(context.Settings, "product_features", null, context.CancellationToken);
        var values = await _services.Source.GetAllAsync(context.Settings, "product_feature_values", null, context.CancellationToken);

        // Feature rows have no parent, and their order is simply their position in the source
        // list.
        var rows = features
            .Select((item, index) => NewRow(
                context,
                PrestashopEntityType.Feature,
                PrestashopId.For("product_features", PrestashopJson.Id(item)),
                null,
                index,
                item.GetRawText()))
            .ToList();

        rows.AddRange(values.Select((item, index) => NewRow(
            context,
            PrestashopEntityType.FeatureValue,
            PrestashopId.For("product_feature_values", PrestashopJson.Id(item)),
            PrestashopId.For("product_features", PrestashopJson.Long(item, "id_feature") ?? 0),
            PrestashopJson.Int(item, "position") ?? index,
            item.GetRawText())));

        // Rows go in fixed-size chunks, and all feature rows come before all value rows because of
        // the order of the list.
        foreach (var batch in rows.Chunk(PrestashopMigrationDefaults.StagingInsertBatch))
        {
            await _services.StagingService.InsertBatchAsync(batch.ToList());
        }

        // Only features are counted here, so the reported total leaves out values.
        await EndExtractAsync(context, features.Count);
    }

    /// <summary>
    ///     Loads features grouped with their values.
    /// </summary>
    /// <param name="context">Mutable context for the current run.</param>
    public override async Task LoadAsync(MigrationContext context)
    {
        var children = new Dictionary<string, List<MigrationStaging>>();

        await LoadRootsAsync(
            context,
            new[] { PrestashopEntityType.Feature },
            20,
            async batch => children = await GetChildrenOfBatchAsync(context, batch),
            (row, json) =>
            {
                children.TryGetValue(row.PrestashopId, out var values);
                return LoadFeatureAsync(context, row, json, values ?? new List<MigrationStaging>());
            });
    }

    /// <summary>
    ///     Loads one feature and all of its values.
    /// </summary>
    /// <param name="context">Mutable context for the current run.</param>
    /// <param name="row">Staging row for the feature.</param>
    /// <param name="json">Resolved feature JSON.</param>
    /// <param name="values">Staged values belonging to this feature.</param>
    /// <returns>The outcome.</returns>
    protected async Task<LoadResult> LoadFeatureAsync(
        MigrationContext context,
        MigrationStaging row,
        JsonElement json,
        IList<MigrationStaging> values)
    {
        var id = PrestashopJson.Id(json);
        var name = HtmlHelper.SingleLine(context.Lang(json, "name"));
        // An empty name becomes a placeholder; for example, id 7 gives "feature_7". The result is
        // cut to 400 characters.
        name = CommonHelper.EnsureMaximumLength(string.IsNullOrEmpty(name) ? $"feature_{id}" : name, 400);

        var map = await _services.MapService.GetAsync(context.StoreId, row.PrestashopId);
        var existing = map is null ? null : await _specificationAttributeService.GetSpecificationAttributeByIdAsync(map.NopEntityId);
        // The hash covers the feature JSON and all of its value JSON joined by "|". A change to
        // any value, or a change in value order, makes the feature due for update even when the
        // feature itself is unchanged.
        var contentHash = MigrationMapService.GetContentHash(row.Json + string.Join("|", values.Select(value => value.Json)));
        // The skip happens only when the mapped attribute still exists. If the map points to a
        // deleted attribute, loading goes on and matches by name or recreates it.
        if (existing is not null && !ShouldUpdate(context, map, null, contentHash))
            return LoadResult.Skipped(nopEntityId: existing.Id);

        // Without a map entry the feature counts as created by the plugin, though the name match
        // below can overrule that.
        var createdByPlugin = map?.CreatedByPlugin ?? true;
        var inserted = false;

        if (existing is null)
        {
            // A case-insensitive exact name match adopts an attribute that already exists. Such an
            // attribute is marked as not created by the plugin, so its name and translations are
            // left alone.
            existing = (await _specificationAttributeService.GetSpecificationAttributesByNameAsync(name, 0, int.MaxValue))
                .FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            createdByPlugin = existing is null;
        }

        if (existing is null)
        {
            existing = new SpecificationAttribute { Name = name, DisplayOrder = PrestashopJson.Int(json, "position") ?? 0 };
            await _specificationAttributeService.InsertSpecificationAttributeAsync(existing);
            inserted = true;
        }
        else if (createdByPlugin && context.Settings.OverwriteExisting && !string.Equals(existing.Name, name, StringComparison.Ordinal))
        {
            existing.Name = name;
            await _specificationAttributeService.UpdateSpecificationAttributeAsync(existing);
        }

        // Translations are written only for attributes the plugin created, never for adopted ones.
        if (createdByPlugin)
        {
            foreach (var (psLanguageId, language) in LocalizedHelper.GetTranslationLanguages(context))
            {
                await _services.LocalizedHelper.SaveValueAsync(
                    existing,
                    item => item.Name,
                    PrestashopJson.Lang(json, "name", psLanguageId),
                    language.Id,
                    value => CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(value), 400));
            }
        }

        // The map is saved with the new hash after every processed feature, so an unchanged
        // feature can be skipped on the next run.
        await _services.MapService.SaveAsync(
            context.StoreId,
            PrestashopEntityType.Feature,
            row.PrestashopId,
            nameof(SpecificationAttribute),
            existing.Id,
            context.Run.Id,
            createdByPlugin,
            name,
            contentHash: contentHash);

        // The options are read once per feature. The list grows as options are inserted, so a
        // later value with the same text reuses the new option and no duplicate is made.
        var nopValueList = (await _specificationAttributeService.GetSpecificationAttributeOptionsBySpecificationAttributeAsync(existing.Id)).ToList();

        foreach (var item in values)
        {
            var valueJson = PrestashopJson.Parse(item.Json);
            var text = context.Lang(valueJson, "value")?.Trim();

            // A custom value makes no option. It is kept only as a map entry with nop id 0 and
            // this attribute's id. Its JSON holds the trimmed text and each language's value,
            // keyed by the source language id as a string.
            if (PrestashopJson.Bool(valueJson, "custom"))
            {
                var langs = new System.Text.Json.Nodes.JsonObject();
                foreach (var (languageId, languageValue) in PrestashopJson.Langs(valueJson, "value"))
                {
                    langs[languageId.ToString()] = languageValue;
                }

                var customValueJson = new System.Text.Json.Nodes.JsonObject
                {
                    ["custom"] = true,
                    ["custom_value"] = text,
                    ["name"] = langs
                };

                await _services.MapService.SaveAsync(
                    context.StoreId,
                    PrestashopEntityType.FeatureValue,
                    item.PrestashopId,
                    CustomValueEntityName,
                    0,
                    context.Run.Id,
                    false,
                    null,
                    existing.Id,
                    null,
                    null,
                    customValueJson.ToJsonString());
                continue;
            }

            // A non-custom value with empty text is dropped and no map entry is written for it.
            if (string.IsNullOrEmpty(text))
            {
                continue;
            }

            var valueMap = await _services.MapService.GetAsync(context.StoreId, item.PrestashopId);
            // A mapped option is used only if it still belongs to this attribute's options.
            var value = valueMap is null ? null : nopValueList.FirstOrDefault(option => option.Id == valueMap.NopEntityId);
            var valueCreated = valueMap?.CreatedByPlugin ?? true;

            if (value is null)
            {
                value = nopValueList.FirstOrDefault(option => string.Equals(option.Name, text, StringComparison.OrdinalIgnoreCase));
                valueCreated = value is null;
            }

            if (value is null)
            {
                // Without a position, the new option is placed last; for example, with three
                // options it gets display order 3. The option name is cut to 500 characters, but
                // the map label below is cut to 400.
                value = new SpecificationAttributeOption
                {
                    SpecificationAttributeId = existing.Id,
                    Name = CommonHelper.EnsureMaximumLength(text, 500),
                    DisplayOrder = PrestashopJson.Int(valueJson, "position") ?? nopValueList.Count
                };

                await _specificationAttributeService.InsertSpecificationAttributeOptionAsync(value);
                nopValueList.Add(value);
            }

            // As with the attribute, translations go only to options the plugin created. Unlike
            // the attribute name, these values get no trimming or length limit.
            if (valueCreated)
            {
                foreach (var (psLanguageId, language) in LocalizedHelper.GetTranslationLanguages(context))
                {
                    await _services.LocalizedHelper.SaveValueAsync(
                        value,
                        v => v.Name,
                        PrestashopJson.Lang(valueJson, "value", psLanguageId),
                        language.Id);
                }
            }

            await _services.MapService.SaveAsync(
                context.StoreId,
                PrestashopEntityType.FeatureValue,
                item.PrestashopId,
                nameof(SpecificationAttributeOption),
                value.Id,
                context.Run.Id,
                valueCreated,
                CommonHelper.EnsureMaximumLength(text, 400),
                existing.Id);
        }

        // Any feature not newly inserted reports Updated, even one adopted by name with no fields
        // changed.
        return inserted ? LoadResult.Inserted(existing.Id) : LoadResult.Updated(existing.Id);
    }
}
