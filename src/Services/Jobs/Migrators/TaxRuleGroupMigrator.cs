/*
 * Migrates PrestaShop tax rule groups into nopCommerce tax categories in two phases. Extraction
 * stages each group as a root row. Under it go the group's rules and the taxes those rules
 * reference, as child rows keyed to the group. Loading rebuilds a per-country/region rate list
 * from those children and picks one effective rate. It then updates the mapped tax category,
 * reuses one with a matching name or inserts a new one, and stores the rates in the map's extra
 * JSON. Effective rates are cached in the context under "group-rates", which GetRateAsync reads
 * before falling back to the saved map.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Domain.Tax;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public class TaxRuleGroupMigrator : EntityMigratorBase
{
    protected readonly ITaxCategoryService _taxCategoryService;

    public TaxRuleGroupMigrator(MigrationServices services, ITaxCategoryService taxCategoryService)
        : base(services)
    {
        _taxCategoryService = taxCategoryService;
    }

    public override MigrationStepType StepType => MigrationStepType.TaxRuleGroups;

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        // Clearing this run's staged rows for the step first keeps a repeated extraction from
        // duplicating them.
        await _services.StagingService.DeleteStepAsync(context.Run.Id, StepType);
        var settings = context.Settings;
        var groups = await _services.Source.GetAllAsync(settings, "tax_rule_groups", null, context.CancellationToken);
        var rules = await _services.Source.GetAllAsync(settings, "tax_rules", null, context.CancellationToken);

        var taxesRaw = await _services.Source.GetAllAsync(settings, "taxes", null, context.CancellationToken);
        // Grouping by id and keeping the first row tolerates duplicate tax ids, where a plain
        // ToDictionary would throw.
        var taxesById = taxesRaw
            .GroupBy(tax => PrestashopJson.Id(tax))
            .ToDictionary(group => group.Key, group => group.First());

        var staging = new List<MigrationStaging>();
        // Only groups consume sortOrder; child rows use their own ruleOrder sequence per group.
        var sortOrder = 0;
        foreach (var group in groups)
        {
            var groupPrestashopId = PrestashopId.For("tax_rule_groups", PrestashopJson.Id(group));
            staging.Add(NewRow(context, PrestashopEntityType.TaxRuleGroup, groupPrestashopId, null, sortOrder++, group.GetRawText()));

            // Every group rescans the full rule list, and a rule whose id_tax_rules_group matches
            // no group is never staged.
            var groupRules = rules
                .Where(rule => PrestashopJson.Long(rule, "id_tax_rules_group") == PrestashopJson.Id(group))
                .ToList();

            var ruleOrder = 0;
            foreach (var rule in groupRules)
            {
                staging.Add(NewRow(context, PrestashopEntityType.TaxRule,
                    PrestashopId.For("tax_rules", PrestashopJson.Id(rule)),
                    groupPrestashopId, ruleOrder++, rule.GetRawText()));
            }

            // Attach the referenced tax rows so LoadAsync can reconstruct the
            // country/region rates array for ExtraJson.
            var taxIds = groupRules
                .Select(rule => PrestashopJson.Long(rule, "id_tax").GetValueOrDefault())
                .Where(id => id > 0)
                .Distinct();
            foreach (var taxId in taxIds)
            {
                // A rule referencing a tax absent from the source stages no tax row, so
                // LoadGroupAsync later gives that rule a rate of 0.
                if (!taxesById.TryGetValue(taxId, out var taxRow))
                {
                    continue;
                }

                // Tax rows continue ruleOrder after the rules, so for two rules and one tax the
                // orders are 0, 1 and 2.
                staging.Add(NewRow(context, PrestashopEntityType.Tax,
                    PrestashopId.For("taxes", taxId),
                    groupPrestashopId, ruleOrder++, taxRow.GetRawText()));
            }
        }

        foreach (var batch in staging.Chunk(PrestashopMigrationDefaults.StagingInsertBatch))
        {
            await _services.StagingService.InsertBatchAsync(batch.ToList());
        }

        // The reported count is the number of groups, not the number of staged rows.
        await EndExtractAsync(context, groups.Count);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // The per-row lambda reads whichever dictionary the batch callback last assigned, so each
        // row relies on its batch having been fetched first. A group with no children gets an
        // empty list.
        Dictionary<string, List<MigrationStaging>> children = new();
        await LoadRootsAsync(context, new[] { PrestashopEntityType.TaxRuleGroup },
            PrestashopMigrationDefaults.LoadBatchDefault,
            async batch => children = await GetChildrenOfBatchAsync(context, batch),
            (row, json) => LoadGroupAsync(context, row, json,
                children.TryGetValue(row.PrestashopId, out var rows) ? rows : new List<MigrationStaging>()));
    }

    protected async Task<LoadResult> LoadGroupAsync(MigrationContext context, MigrationStaging row,
        JsonElement json, IList<MigrationStaging> children)
    {
        var groupId = PrestashopJson.Id(json);
        // Only a null name falls back to the generated one; the result is trimmed and then cut to
        // 400 characters.
        var name = CommonHelper.EnsureMaximumLength(PrestashopJson.Str(json, "name")?.Trim() ?? $"Prestashop tax rules {groupId}", 400);
        var taxesById = children
            .Where(child => child.EntityType == PrestashopEntityType.Tax)
            .Select(child => PrestashopJson.Parse(child.Json))
            .GroupBy(tax => PrestashopJson.Id(tax))
            .ToDictionary(group => group.Key, group => group.First());

        var rates = new JsonArray();
        // Also collect a short summary of each rule for the log line.
        var ruleSummaries = new List<string>();
        decimal? defaultRate = null;
        decimal? fallbackRate = null;
        foreach (var rule in children.Where(child => child.EntityType == PrestashopEntityType.TaxRule)
                                     .Select(child => PrestashopJson.Parse(child.Json)))
        {
            // A missing country or tax id becomes 0.
            var countryId = PrestashopJson.Long(rule, "id_country").GetValueOrDefault();
            var taxId = PrestashopJson.Long(rule, "id_tax").GetValueOrDefault();
            var tax = taxesById.TryGetValue(taxId, out var taxElement) ? taxElement : default;
            // For an unknown tax id, `default` is a JsonElement whose ValueKind is Undefined, so
            // the rate becomes 0 and the tax name null.
            var rate = tax.ValueKind == JsonValueKind.Object ? PrestashopJson.Dec(tax, "rate").GetValueOrDefault() : 0m;
            var taxName = tax.ValueKind == JsonValueKind.Object ? context.Lang(tax, "name") : null;
            // Falls back to the numeric id when the shop has no such country or is absent, e.g.
            // "21".
            var country = context.Shop?.Countries.TryGetValue(countryId, out var found) == true
                ? found.IsoCode
                : countryId.ToString(CultureInfo.InvariantCulture);
            var regionId = PrestashopJson.Long(rule, "id_state").GetValueOrDefault();
            // The region stays null when the rule has no state or the state is unknown.
            var region = regionId > 0 && context.Shop?.States.TryGetValue(regionId, out var state) == true ? state.IsoCode : null;
            rates.Add(new JsonObject
            {
                ["country"] = country,
                ["region"] = region,
                ["zipCodeStart"] = PrestashopJson.Str(rule, "zipcode_from"),
                ["zipCodeEnd"] = PrestashopJson.Str(rule, "zipcode_to"),
                ["rate"] = rate,
                ["taxName"] = taxName,
                ["priority"] = PrestashopJson.Int(rule, "priority")
            });

            // Trailing zeros are dropped, so country FR, no region, rate 20.000 and tax name TVA
            // gives "FR = 20% (TVA)".
            ruleSummaries.Add($"{country}" +
                              $"{(string.IsNullOrEmpty(region) ? string.Empty : " / " + region)}" +
                              $" = {rate.ToString("0.####", CultureInfo.InvariantCulture)}%" +
                              $"{(string.IsNullOrEmpty(taxName) ? string.Empty : " (" + taxName + ")")}");

            // The fallback is the first rule's rate in child order.
            fallbackRate ??= rate;
            var defaultCountryId = context.Shop?.DefaultCountryId;
            // Only the first rule for the shop's default country with no state sets the default.
            // With no shop, defaultCountryId is null and this never matches.
            if (countryId == defaultCountryId && regionId == 0 && !defaultRate.HasValue)
            {
                defaultRate = rate;
            }
        }

        // Rules FR 20 then DE 19 with default country DE give 19. Without a DE rule they give 20,
        // and with no rules at all the rate is 0.
        var groupRate = defaultRate ?? fallbackRate ?? 0;

        // One summary line per group listing its rules and the effective rate.
        await LogAsync(context, MigrationLogLevel.Info,
            $"Tax rule group '{name}' merges {(ruleSummaries.Any() ? string.Join(", ", ruleSummaries.Distinct()) : "no rules")}; effective group rate {groupRate.ToString("0.####", CultureInfo.InvariantCulture)}%.",
            entityType: PrestashopEntityType.TaxRuleGroup, prestashopId: row.PrestashopId);

        (await context.GetOrAddAsync("group-rates", () => Task.FromResult(new Dictionary<long, decimal?>())))[groupId] = groupRate;

        // Hashing the group JSON together with every child's JSON means a change to any rule or
        // tax marks the group as changed.
        var contentHash = MigrationMapService.GetContentHash(row.Json + string.Join("|", children.Select(child => child.Json)));
        var map = await _services.MapService.GetAsync(context.StoreId, row.PrestashopId);
        var categories = await _taxCategoryService.GetAllTaxCategoriesAsync();
        // If the mapped category no longer exists, category is null and the code falls through to
        // name matching.
        var category = map is null ? null : categories.FirstOrDefault(item => item.Id == map.NopEntityId);
        // Without a map the category counts as plugin-created.
        var createdByPlugin = map?.CreatedByPlugin ?? true;
        // "deleted" defaults to true when the source omits it.
        var extra = new JsonObject
        {
            ["rate"] = groupRate,
            ["deleted"] = PrestashopJson.Bool(json, "deleted", true),
            ["rates"] = rates
        }.ToJsonString();

        if (category is not null)
        {
            // A skipped group returns before the map is saved, so its hash and extra JSON stay as
            // they were.
            if (!ShouldUpdate(context, map, null, contentHash))
                return LoadResult.Skipped(nopEntityId: category.Id);

            // A rename happens only for plugin-created categories whose name differs exactly, and
            // only when overwriting is enabled. The map is saved with the new hash and rates
            // either way.
            if (createdByPlugin && !string.Equals(category.Name, name, StringComparison.Ordinal) && context.Settings.OverwriteExisting)
            {
                category.Name = name;
                await _taxCategoryService.UpdateTaxCategoryAsync(category);
            }

            await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.TaxRuleGroup, row.PrestashopId,
                "TaxCategory", category.Id, context.Run.Id, createdByPlugin, name, 0, null, contentHash, extra);
            return LoadResult.Updated(category.Id);
        }

        // A stored name matches after trimming, ignoring case, and the first match wins. Such a
        // reused category is saved as not plugin-created, which blocks later renames.
        category = categories.FirstOrDefault(item => string.Equals(item.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase));
        var isNew = category is null;
        if (isNew)
        {
            category = new TaxCategory { Name = name };
            await _taxCategoryService.InsertTaxCategoryAsync(category);
        }

        await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.TaxRuleGroup, row.PrestashopId,
            "TaxCategory", category.Id, context.Run.Id, isNew, name, 0, null, contentHash, extra);
        return isNew ? LoadResult.Inserted(category.Id) : LoadResult.Updated(category.Id);
    }

    /// <summary>Locates a PrestaShop tax-rule-group's effective rate (set by
    /// <see cref="LoadAsync"/> during the groups step).
    /// </summary>
    public static async Task<decimal?> GetRateAsync(MigrationContext context, MigrationServices services, long groupId)
    {
        // Non-positive ids return 0 rather than null.
        if (groupId <= 0)
        {
            return 0;
        }

        // This is the same dictionary LoadGroupAsync fills, so rates loaded earlier in this
        // context need no map lookup.
        var rates = await context.GetOrAddAsync("group-rates", () => Task.FromResult(new Dictionary<long, decimal?>()));
        if (rates.TryGetValue(groupId, out var cached))
        {
            return cached;
        }

        decimal? rate = null;
        var map = await services.MapService.GetAsync(context.StoreId, PrestashopId.For("tax_rule_groups", groupId));
        // The rate comes from the "rate" stored in the map's extra JSON. Unparseable JSON yields
        // null.
        if (!string.IsNullOrEmpty(map?.ExtraJson))
        {
            try
            {
                rate = PrestashopJson.Dec(PrestashopJson.Parse(map.ExtraJson), "rate");
            }
            catch (JsonException)
            {
                rate = null;
            }
        }

        // Null results are cached too, so a miss is not looked up again.
        rates[groupId] = rate;
        return rate;
    }
}
