/*
 * Runs the redirect step of a migration run. Extraction does no work, and the post-load pass
 * writes the redirect rows. It first upserts each fixed path pair, using a store-specific target
 * for "/suppliers". When the settings enable it, it then walks the entity mappings of five entity
 * types in batches and upserts one legacy-path redirect per qualifying map. Created counts are
 * summed, the redirect cache is cleared, and the total is saved as the step message and logged.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Recreates Prestashop URLs as nopCommerce generic path redirects after products,
/// categories and CMS pages exist. Legacy slug paths and built-in directory redirects
/// are added back as compatibility mappings
/// </summary>
public class RedirectMigrator(MigrationServices services, MigrationRedirectService redirectService) : EntityMigratorBase(services)
{
    protected readonly MigrationRedirectService _redirectService = redirectService;

    public override MigrationStepType StepType =>
        MigrationStepType.Redirects;

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        // Zero rows are reported because redirects are built from mappings written by earlier
        // steps, not extracted.
        await EndExtractAsync(context, 0);
    }

    public override async Task PostLoadAsync(MigrationContext context)
    {
        var created = 0;

        foreach ((var path, var target) in MigrationRedirectService.FixedPaths)
        {
            // Only upserts whose result is flagged Created add to the count.
            if ((await _redirectService.UpsertAsync(context.StoreId, path,
                    path == "/suppliers" ? await _redirectService.GetSuppliersPathAsync(context.StoreId) : target, RedirectKind.FixedPage, null, 0,
                    0, context.Run.Id, false)).Created)
                created++;
        }

        if (context.Settings.MaterializeEntityRedirects)
        {
            created += await AddEntityRowsAsync(context, PrestashopEntityType.Category, ResourceNames.Categories,
                RedirectKind.Category, nameof(Nop.Core.Domain.Catalog.Category), "category/{0}-{1}");

            created += await AddEntityRowsAsync(context, PrestashopEntityType.Product, ResourceNames.Products,
                RedirectKind.Product, nameof(Nop.Core.Domain.Catalog.Product), "product/{0}-{1}");

            created += await AddEntityRowsAsync(context, PrestashopEntityType.CmsPage, ResourceNames.CmsPages,
                RedirectKind.CmsPage, nameof(Nop.Core.Domain.Topics.Topic), "page/{0}-{1}");

            created += await AddEntityRowsAsync(context, PrestashopEntityType.Manufacturer, ResourceNames.Manufacturers,
                RedirectKind.Manufacturer, nameof(Nop.Core.Domain.Catalog.Manufacturer), "brand/{0}-{1}");

            created += await AddEntityRowsAsync(context, PrestashopEntityType.Supplier, ResourceNames.Suppliers,
                RedirectKind.Supplier, nameof(Nop.Core.Domain.Vendors.Vendor), "supplier/{0}-{1}");
        }

        // The cache is cleared once, after every upsert in this pass has run.
        await _redirectService.ClearCacheAsync();
        context.Step.Message = $"{created:N0} redirect rows materialized";
        await SaveStepAsync(context);
        await LogAsync(context, MigrationLogLevel.Info, context.Step.Message);
    }

    /// <summary>
    /// Pages through mapping rows by Id and returns how many upserts were flagged Created.
    /// </summary>
    protected async Task<int> AddEntityRowsAsync(MigrationContext context, PrestashopEntityType entityType, string resource, RedirectKind kind, string entityName, string pathFormat)
    {
        var created = 0;
        var afterId = 0;
        // Only maps whose PrestashopId starts with the resource name followed by a slash qualify.
        var prefix = resource + "/";

        while (true)
        {
            await CheckRequestsAsync(context, false);
            var maps = await _services.MapService.GetForUndoAsync(0, context.StoreId, [entityType], afterId,
                PrestashopMigrationDefaults.LoadBatchDefault);
            // An empty batch ends the paging loop.
            if (!maps.Any())
                break;

            foreach (var map in maps.Where(map => map.NopEntityName == entityName && map.NopEntityId > 0 && !string.IsNullOrEmpty(map.Handle) && map.PrestashopId.StartsWith(prefix, StringComparison.Ordinal) && map.PrestashopNumericId > 0))
            {
                var toPath = await _redirectService.GetEntityPathAsync(entityName, map.NopEntityId, 0);
                // Entities with no current target path get no redirect row.
                if (string.IsNullOrEmpty(toPath))
                    continue;

                // For example, with the category format, numeric id 12 and handle "/shoes/" give
                // "category/12-shoes", because Trim strips slashes at both ends.
                var fromPath = string.Format(CultureInfo.InvariantCulture, pathFormat, map.PrestashopNumericId, map.Handle.Trim('/'));
                if ((await _redirectService.UpsertAsync(context.StoreId, fromPath, toPath, kind, entityName,
                        map.NopEntityId, 0, context.Run.Id, false)).Created)
                    created++;
            }

            // The cursor comes from the whole batch, not just the filtered maps, so a batch with
            // no qualifying rows still advances.
            afterId = maps[maps.Count - 1].Id;
            // A heartbeat is sent only once the interval since the last one has passed.
            if (DateTime.UtcNow - context.LastHeartbeatUtc > PrestashopMigrationDefaults.HeartbeatInterval)
                await HeartbeatAsync(context);
        }

        return created;
    }
}
