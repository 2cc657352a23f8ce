/*
 * Copies PrestaShop option groups and their option values into staging, then turns each staged
 * group into a nopCommerce product attribute. Extraction fetches both resources, stages groups
 * without a parent and values keyed to their group's id, and inserts them in batches. Loading
 * walks group rows in batches of 20, fetching the staged values for each batch before its rows are
 * loaded. For each group it reuses or creates an attribute, writes localized names only for
 * attributes the plugin owns, and records map entries for the group and for every value. Values
 * get no nop entity of their own; their map entries carry the attribute id.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates PrestaShop option groups as product attributes and records their option values
/// in the migration map.
/// </summary>
public class AttributeMigrator : EntityMigratorBase
{
    /// <summary>
    /// Map entity name for PrestaShop option values, stored under <see cref="MigrationStepType.Attributes"/>.
    /// </summary>
    public const string OptionValueEntityName = "ProductOptionValue";

    protected readonly IProductAttributeService _productAttributeService;

    public AttributeMigrator(MigrationServices services, IProductAttributeService productAttributeService)
        : base(services)
    {
        _productAttributeService = productAttributeService;
    }

    /// <inheritdoc />
    public override MigrationStepType StepType => MigrationStepType.Attributes;

    /// <summary>
    /// Extracts product_options and product_option_values, stored as two entity types under the
    /// one Attributes step.
    /// </summary>
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        // Removes rows already staged for this run and step, so extracting again does not stack
        // duplicate rows.
        await _services.StagingService.DeleteStepAsync(context.Run.Id, MigrationStepType.Attributes);

        var options = await _services.Source.GetAllAsync(context.Settings, PrestashopResources.ProductOptions, cancellationToken: context.CancellationToken);
        var values = await _services.Source.GetAllAsync(context.Settings, PrestashopResources.ProductOptionValues, cancellationToken: context.CancellationToken);

        // Group rows have no parent and take their list index as sort order.
        var rows = options.Select((item, index) => NewRow(context, PrestashopEntityType.ProductOption,
            PrestashopId.For(PrestashopResources.ProductOptions, PrestashopJson.Id(item)), null, index, item.GetRawText())).ToList();
        // Value rows point to their group through id_attribute_group, falling back to 0, and sort
        // by PrestaShop position, else list index.
        rows.AddRange(values.Select((item, index) => NewRow(context, PrestashopEntityType.ProductOptionValue, PrestashopId.For(PrestashopResources.ProductOptionValues, PrestashopJson.Id(item)),
            PrestashopId.For(PrestashopResources.ProductOptions, PrestashopJson.Long(item, "id_attribute_group") ?? 0),
            PrestashopJson.Int(item, "position") ?? index, item.GetRawText())));

        foreach (var chunk in rows.Chunk(PrestashopMigrationDefaults.StagingInsertBatch))
            await _services.StagingService.InsertBatchAsync(chunk.ToList());

        // Only the option group count is reported; values are not counted.
        await EndExtractAsync(context, options.Count);
    }

    /// <inheritdoc />
    public override async Task LoadAsync(MigrationContext context)
    {
        // Replaced for every batch, and the loadRow lambda reads the current dictionary, so
        // batchLoaded must finish before that batch's rows load; a group with no staged values
        // gets an empty list.
        var children = new Dictionary<string, List<MigrationStaging>>();
        await LoadRootsAsync(context,
            new[] {PrestashopEntityType.ProductOption},
            batchSize: 20,
            batchLoaded: async batch => children = await GetChildrenOfBatchAsync(context, batch),
            loadRow: (row, json) => LoadOptionAsync(context, row, json, children.TryGetValue(row.PrestashopId, out var list) ? list : new List<MigrationStaging>()));
    }

    /// <summary>
    /// Upserts one attribute, saves its localized names when the plugin owns it, and maps its
    /// option values to it.
    /// </summary>
    protected async Task<LoadResult> LoadOptionAsync(MigrationContext context, MigrationStaging row, JsonElement json, IList<MigrationStaging> values)
    {
        var id = PrestashopJson.Id(json);
        var name = HtmlHelper.SingleLine(context.Lang(json, "name"));
        var publicName = HtmlHelper.SingleLine(context.Lang(json, "public_name"));
        // Prefers public_name, then name, then a fallback, cut to 400 characters: public_name
        // "Size" and name "Sizes" give "Size", while both empty with id 7 give "Attribute 7".
        var displayName = Nop.Core.CommonHelper.EnsureMaximumLength(
            !string.IsNullOrEmpty(publicName) ? publicName : !string.IsNullOrEmpty(name) ? name : $"Attribute {id}", 400);

        var map = await _services.MapService.GetAsync(context.StoreId, row.PrestashopId);
        var attribute = map == null ? null : await _productAttributeService.GetProductAttributeByIdAsync(map.NopEntityId);
        // The hash covers the group JSON plus every value JSON joined by "|", so a changed value
        // alone still forces an update.
        var contentHash = MigrationMapService.GetContentHash(row.Json + string.Join("|", values.Select(value => value.Json)));
        // Skips only when the mapped attribute still exists and ShouldUpdate declines; a mapped
        // attribute that was deleted falls through and is matched or created again.
        if (attribute != null && !ShouldUpdate(context, map, null, contentHash))
            return LoadResult.Skipped(nopEntityId: attribute.Id);

        // Unmapped groups start as plugin-owned, but this is recomputed when an attribute is
        // matched or created below.
        var createdByPlugin = map?.CreatedByPlugin ?? true;

        var created = false;
        if (attribute == null)
        {
            // Merge into an existing global attribute with the same name before creating one.
            var existing = await _productAttributeService
                .GetAllProductAttributesAsync(displayName, pageIndex: 0, pageSize: int.MaxValue);
            // The name search may return partial matches, so only a case-insensitive exact name is
            // taken; a matched attribute is treated as not plugin-owned, so its names are left
            // untouched.
            attribute = existing.FirstOrDefault(item => string.Equals(item.Name, displayName, StringComparison.OrdinalIgnoreCase));
            createdByPlugin = attribute == null;
            if (attribute == null)
            {
                // The description keeps the internal name only when it differs from the display
                // name, e.g. "Sizes" under "Size".
                attribute = new ProductAttribute
                {
                    Name = displayName,
                    Description = !string.IsNullOrEmpty(name) && !string.Equals(name, displayName, StringComparison.Ordinal) ? name : string.Empty
                };
                await _productAttributeService.InsertProductAttributeAsync(attribute);
                created = true;
            }
        }
        else if (createdByPlugin && context.Settings.OverwriteExisting && !string.Equals(attribute.Name, displayName, StringComparison.Ordinal))
        {
            // Renames only plugin-owned attributes, only with OverwriteExisting on, and only when
            // the name actually changed.
            attribute.Name = displayName;
            await _productAttributeService.UpdateProductAttributeAsync(attribute);
        }

        if (createdByPlugin)
        {
            // Each language takes public_name, else name, flattened to one line and cut to 400
            // characters.
            foreach (var (psLanguageId, language) in LocalizedHelper.GetTranslationLanguages(context))
                await _services.LocalizedHelper.SaveValueAsync(attribute,
                    item => item.Name, PrestashopJson.Lang(json, "public_name", psLanguageId) ?? PrestashopJson.Lang(json, "name", psLanguageId),
                    language.Id, value => Nop.Core.CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(value), 400));
        }

        // Group metadata with no attribute field is kept as extra JSON on the map entry.
        var payload = new JsonObject
        {
            ["group_type"] = PrestashopJson.Str(json, "group_type"),
            ["is_color_group"] = PrestashopJson.Bool(json, "is_color_group", false),
            ["position"] = PrestashopJson.Int(json, "position") ?? 0
        };
        await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.ProductOption, row.PrestashopId, nameof(ProductAttribute),
            attribute.Id, context.Run.Id, createdByPlugin, displayName, contentHash: contentHash, extraJson: payload.ToJsonString());

        foreach (var value in values)
        {
            // Value names are gathered per PrestaShop language id, used as string keys.
            var valueJson = PrestashopJson.Parse(value.Json);
            var valueLanguages = new JsonObject();
            foreach (var (languageId, languageValue) in PrestashopJson.Langs(valueJson, "name"))
                valueLanguages[languageId.ToString()] = languageValue;

            var valuePayload = new JsonObject
            {
                ["name"] = valueLanguages,
                ["color"] = PrestashopJson.Str(valueJson, "color"),
                ["position"] = PrestashopJson.Int(valueJson, "position") ?? value.SortOrder
            };
            // Values are saved with nop entity id 0 and not plugin-owned, linked to the group's
            // attribute through attribute.Id.
            await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.ProductOptionValue, value.PrestashopId, OptionValueEntityName, 0,
                context.Run.Id, false, Nop.Core.CommonHelper.EnsureMaximumLength(context.Lang(valueJson, "name"), 400), attribute.Id,
                extraJson: valuePayload.ToJsonString());
        }
        // Matching an existing attribute by name counts as Updated, not Inserted.
        return created ? LoadResult.Inserted(attribute.Id) : LoadResult.Updated(attribute.Id);
    }
}
