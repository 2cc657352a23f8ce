/*
 * Turns PrestaShop customer groups into nopCommerce customer roles in two phases. ExtractAsync
 * clears this run's staged rows for the step, fetches every group from the source and stores each
 * one as a staged row. LoadAsync then hands each staged group row to LoadGroupAsync through the
 * base class. LoadGroupAsync skips the row, links it to an existing role, or creates or updates a
 * dedicated role. In every case that is not skipped it saves a map entry holding the role id, with
 * the group's price settings as extra JSON. Load reads only staged rows, so extract has to run
 * first for the run.
 */
using System.Globalization;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Tax;
using Nop.Services.Customers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates PrestaShop customer groups (<c>/api/groups</c>) into nopCommerce customer roles.
/// </summary>
/// <remarks>
/// <para>
/// The built-in unidentified and guest groups are skipped. Unless <c>ImportDefaultGroupAsRole</c> is set,
/// the default customers group maps onto an existing nopCommerce role (resolved by system name).
/// Other groups become new roles.
/// </para>
/// <para>
/// The group-level <c>reduction</c> / <c>price_display_method</c> / <c>show_prices</c> are stored as a
/// JSON extra payload on the map (no generic nopCommerce equivalent).
/// </para>
/// </remarks>
public class CustomerGroupMigrator(MigrationServices services, ICustomerService customerService) : EntityMigratorBase(services)
{
    protected readonly ICustomerService _customerService = customerService;

    #region Row

    /// <summary>
    /// Checks run in a fixed order: the built-in group skip, the price warnings, the default-group
    /// mapping, and finally looking up or creating a dedicated role.
    /// </summary>
    protected async Task<LoadResult> LoadGroupAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        // When Shop is null, neither the built-in skip nor the default-group mapping below can
        // apply, so every group gets its own role.
        var shop = context.Shop;
        var psId = PrestashopJson.Id(json);
        // A missing or blank localized name falls back to a placeholder built from the id, so
        // group 7 is named "PrestaShop group 7" and the role always has a name.
        var name = context.Lang(json, "name")?.Trim();
        if (string.IsNullOrEmpty(name))
            name = $"PrestaShop group {psId}";

        // Built-in groups are not migrated as standalone entities.
        if (shop is not null && (psId == shop.UnidentifiedGroupId || psId == shop.GuestGroupId))
            return LoadResult.Skipped("Built-in PrestaShop group (no per-row migration).");

        // Missing fields default to no reduction, display method 0 (treated as tax included below)
        // and prices shown.
        var reduction = PrestashopJson.Dec(json, "reduction") ?? 0m;
        var priceDisplayMethod = PrestashopJson.Int(json, "price_display_method") ?? 0;
        var showPrices = PrestashopJson.Bool(json, "show_prices", true);

        var extra = new JsonObject
        {
            ["reduction"] = reduction,
            ["price_display_method"] = priceDisplayMethod,
            ["show_prices"] = showPrices
        };
        // Reduction is printed with the invariant culture and at most two decimals, so 12.5 prints
        // "12.5" and 10 prints "10".
        var details = $"Customer group '{name}' (reduction {reduction.ToString("0.##", CultureInfo.InvariantCulture)}%, " +
                      $"{(priceDisplayMethod == 0 ? "tax incl." : "tax excl.")}, {(showPrices ? "prices shown" : "prices hidden")})";

        // Warnings are raised only for values that differ from the defaults; each one uses its own
        // fixed key.
        if (reduction > 0m)
            await WarnOnceAsync(context, "group-reduction", "nopCommerce roles have no group-level price reduction; the value is stored as an extra payload.");
        if (!showPrices)
            await WarnOnceAsync(context, "group-hide-prices", "nopCommerce roles have no show/hide-prices flag; the value is stored as an extra payload.");

        // Unless ImportDefaultGroupAsRole is set, the default customers group maps onto an existing nopCommerce role.
        var mapsToBuiltInRole = shop is not null
            && psId == shop.CustomerGroupId
            && !settings.ImportDefaultGroupAsRole;

        if (mapsToBuiltInRole)
        {
            // A blank setting falls back to the registered role. If a configured name matches no
            // role, the lookup below retries with the registered role, and the row is skipped only
            // if both lookups fail.
            var systemName = string.IsNullOrWhiteSpace(settings.DefaultCustomerRoleSystemName)
                ? NopCustomerDefaults.RegisteredRoleName
                : settings.DefaultCustomerRoleSystemName.Trim();

            var role = await _customerService.GetCustomerRoleBySystemNameAsync(systemName)
                       ?? await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.RegisteredRoleName);

            if (role is null)
                return LoadResult.Skipped("Default customer role not found.");

            await LogAsync(context, MigrationLogLevel.Info, details + $" → mapped to built-in role '{role.Name}'.", entityType: PrestashopEntityType.CustomerGroup, prestashopId: row.PrestashopId, nopEntityId: role.Id);
            // The map is saved with createdByPlugin false, so the shared role is marked as not
            // owned by the plugin. The result is Updated because no role was inserted.
            await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.CustomerGroup, row.PrestashopId, MigrationMap.CustomerRoleEntityName, role.Id, context.Run.Id, false, role.SystemName, extraJson: extra.ToJsonString());
            return LoadResult.Updated(role.Id);
        }

        // Dedicated roles are keyed by the prefix plus the group id, so group 5 gets the prefix
        // followed by "5".
        var roleSystemName = PrestashopMigrationDefaults.GroupRoleSystemNamePrefix + psId.ToString(CultureInfo.InvariantCulture);
        var map = await _services.MapService.GetAsync(context.StoreId, row.PrestashopId);
        // The role id stored in the map is tried first, then the system name. A role found by name
        // with no map entry is treated as not created here, so it is never overwritten. With no
        // map entry and no role, ownership stays true.
        var groupRole = map is null ? null : await _customerService.GetCustomerRoleByIdAsync(map.NopEntityId);
        var createdByPlugin = map?.CreatedByPlugin ?? true;
        if (groupRole is null)
        {
            groupRole = await _customerService.GetCustomerRoleBySystemNameAsync(roleSystemName);
            if (groupRole is not null && map is null)
                createdByPlugin = false;
        }
        var isNew = groupRole is null;
        if (isNew)
            createdByPlugin = true;

        // Display method 0 gives IncludingTax, and any other value gives ExcludingTax.
        var taxDisplayType = priceDisplayMethod == 0
            ? TaxDisplayType.IncludingTax
            : TaxDisplayType.ExcludingTax;

        if (isNew)
        {
            // New roles are active, non-system, with no free shipping or tax exemption, and they
            // override the tax display type.
            groupRole = new CustomerRole
            {
                Name = CommonHelper.EnsureMaximumLength(name, 255),
                SystemName = roleSystemName,
                Active = true,
                IsSystemRole = false,
                FreeShipping = false,
                TaxExempt = false,
                OverrideTaxDisplayType = true,
                DefaultTaxDisplayTypeId = (int)taxDisplayType
            };
            await _customerService.InsertCustomerRoleAsync(groupRole);
        }
        else if (createdByPlugin && (settings.OverwriteExisting || settings.OverwriteAdminEditableFields))
        {
            // An existing role is changed only when the plugin owns it and one of the overwrite
            // settings is on. Only the name and tax display fields are touched.
            groupRole.Name = CommonHelper.EnsureMaximumLength(name, 255);
            groupRole.OverrideTaxDisplayType = true;
            groupRole.DefaultTaxDisplayTypeId = (int)taxDisplayType;
            await _customerService.UpdateCustomerRoleAsync(groupRole);
        }

        await LogAsync(context, MigrationLogLevel.Info, details, entityType: PrestashopEntityType.CustomerGroup, prestashopId: row.PrestashopId, nopEntityId: groupRole.Id);
        // The map is saved even when the role was left unchanged, so the extra payload and run id
        // are refreshed on every load.
        await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.CustomerGroup, row.PrestashopId, MigrationMap.CustomerRoleEntityName, groupRole.Id, context.Run.Id, createdByPlugin, groupRole.SystemName, extraJson: extra.ToJsonString());
        return isNew ? LoadResult.Inserted(groupRole.Id) : LoadResult.Updated(groupRole.Id);
    }
    #endregion
    #region Core overrides

    /// <inheritdoc />
    public override MigrationStepType StepType => MigrationStepType.CustomerGroups;

    /// <inheritdoc />
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        // Clearing this step's earlier staged rows first keeps a repeated extract within one run
        // from duplicating rows.
        await _services.StagingService.DeleteStepAsync(context.Run.Id, StepType);
        var groups = await _services.Source.GetAllAsync(context.Settings, "groups", cancellationToken: context.CancellationToken);
        // Each row keeps its source order as the index, and keeps the raw JSON for LoadGroupAsync
        // to parse later.
        var rows = groups.Select((item, index) =>
            NewRow(context, PrestashopEntityType.CustomerGroup,
                PrestashopId.For(PrestashopEntityType.CustomerGroup, PrestashopJson.Id(item)), index: index,
                raw: item.GetRawText())).ToList();

        // Rows are inserted in chunks of StagingInsertBatch; a final chunk can be smaller.
        foreach (var chunk in rows.Chunk(PrestashopMigrationDefaults.StagingInsertBatch))
            await _services.StagingService.InsertBatchAsync(chunk.ToList());

        // The count reported is the number of groups fetched.
        await EndExtractAsync(context, groups.Count);
    }

    /// <inheritdoc />
    public override async Task LoadAsync(MigrationContext context)
    {
        // Only CustomerGroup rows are loaded, in batches of LoadBatchDefault.
        await LoadRootsAsync(context,
            [PrestashopEntityType.CustomerGroup],
            PrestashopMigrationDefaults.LoadBatchDefault,
            null,
            (row, json) => LoadGroupAsync(context, row, json));
    }
    #endregion
}
