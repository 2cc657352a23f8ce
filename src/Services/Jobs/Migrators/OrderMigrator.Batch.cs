/*
 * Loads the state an order batch needs before its rows are processed, and provides the helpers
 * that read that state. PrepareBatchAsync fills _children with the staged child rows of the
 * batch's orders, and also the children of their customer threads. It fills _customers with
 * PrestaShop customers that have no map entry yet. GetChildren and GetChildRows read _children, so
 * they depend on PrepareBatchAsync having run for the current batch. The other two helpers convert
 * an order amount to the primary currency and build the custom order number from the order number
 * settings.
 */
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    protected async Task PrepareBatchAsync(MigrationContext context, IList<MigrationStaging> batch)
    {
        var runId = context.Run.Id;
        var orderIds = batch.Select(row => row.PrestashopId).ToList();
        // Staged rows whose parent is one of the batch's orders, such as order details, carriers
        // and customer threads.
        var children = (await _services.StagingService.GetChildrenAsync(runId, orderIds)).ToList();
        var threadIds = children
            .Where(row => row.EntityType == PrestashopEntityType.CustomerThread)
            .Select(row => row.PrestashopId)
            .Distinct()
            .ToList();
        if (threadIds.Any())
        {
            // Thread messages hang under the thread rather than the order, so a second lookup is
            // needed to reach them.
            children.AddRange(await _services.StagingService.GetChildrenAsync(runId, threadIds));
        }

        // Both order ids and thread ids become keys, so GetChildRows works for either kind of
        // parent.
        _children = children
            .GroupBy(row => row.ParentId)
            .ToDictionary(group => group.Key, group => group.ToList());

        var orders = batch.Select(row => PrestashopJson.Parse(row.Json)).ToList();
        var details = children
            .Where(row => row.EntityType == PrestashopEntityType.OrderDetail)
            .Select(row => PrestashopJson.Parse(row.Json)).ToList();
        // A missing or zero id_customer is dropped, so guest-less orders add no customer key.
        var customerIds = orders
            .Select(order => PrestashopJson.Long(order, "id_customer") ?? 0)
            .Where(id => id > 0)
            .Distinct()
            .ToList();

        // One map query covers the orders, their staged details, carriers and messages, the
        // details rebuilt from their JSON id, the combinations with product_attribute_id above 0,
        // and the customers.
        var prepareKeys = orderIds
            .Concat(children.Where(row => row.EntityType is PrestashopEntityType.OrderDetail or PrestashopEntityType.OrderCarrier or PrestashopEntityType.CustomerMessage)
                .Select(row => row.PrestashopId))
            .Concat(details.Select(detail => PrestashopId.For(PrestashopEntityType.OrderDetail, PrestashopJson.Long(detail, "id") ?? 0)))
            .Concat(details.Where(detail => (PrestashopJson.Long(detail, "product_attribute_id") ?? 0) > 0)
                .Select(detail => PrestashopId.For(PrestashopEntityType.Combination, PrestashopJson.Long(detail, "product_attribute_id") ?? 0)))
            .Concat(customerIds.Select(id => PrestashopId.For(PrestashopEntityType.Customer, id)));
        var maps = await _services.MapService.GetManyAsync(context.StoreId, prepareKeys.Distinct());

        // The cache is reset on each batch, so customers from an earlier batch are never reused.
        _customers = [];
        var unmapped = customerIds.Where(id => !maps.ContainsKey(PrestashopId.For(PrestashopEntityType.Customer, id))).ToList();
        if (unmapped.Any() && await CanReadAsync(context, "customers", "id"))
        {
            try
            {
                // Only customers without a map entry are fetched, and only when the customers
                // resource is readable.
                foreach (var customer in await _services.Source.GetByIdsAsync(context.Settings, "customers", unmapped, context.CancellationToken))
                {
                    _customers[PrestashopJson.Id(customer)] = customer;
                }
            }
            catch (PrestashopApiException ex)
            {
                // On an API error the lookup stops; any customers already read stay in _customers.
                await WarnOnceAsync(context, "source_access", "Order customer lookup failed; customer identity falls back to document-wide mappings. " + ex.Message);
            }
        }
    }

    protected IList<JsonElement> GetChildren(string parentId, PrestashopEntityType entityType) =>
        GetChildRows(parentId, entityType).Select(row => PrestashopJson.Parse(row.Json)).ToList();

    protected IList<MigrationStaging> GetChildRows(string parentId, PrestashopEntityType entityType)
    {
        // A parent with no staged children gives an empty list rather than an error.
        if (!_children.TryGetValue(parentId, out var rows)) return [];
        // Duplicate staged rows keep only the first per PrestaShop id, and the result is sorted by
        // SortOrder, then by numeric id.
        return rows.Where(row => row.EntityType == entityType)
            .GroupBy(row => row.PrestashopId)
            .Select(group => group.First())
            .OrderBy(row => row.SortOrder).ThenBy(row => PrestashopId.NumericId(row.PrestashopId)).ToList();
    }

    protected async Task<decimal> ToOrderPrimaryAsync(MigrationContext context, JsonElement order, decimal amount)
    {
        // A missing conversion_rate counts as 1. Example: 110 at rate 1.1 becomes 100 before the
        // primary currency conversion.
        var rate = PrestashopJson.Dec(order, "conversion_rate") ?? 1;
        if (!context.Settings.OrderAmountsInDefaultCurrency && rate > 0 && rate != 1) amount /= rate;
        return await ToPrimaryAsync(context, amount);
    }

    protected static string? GetCustomOrderNumber(MigrationContext context, JsonElement order)
    {
        // PrestaShopId mode uses the order id, NopGenerated gives null, and any other mode uses
        // the trimmed reference.
        var value = context.Settings.OrderNumberMode == OrderNumberMode.PrestaShopId
            ? PrestashopJson.Id(order).ToString(CultureInfo.InvariantCulture)
            : context.Settings.OrderNumberMode == OrderNumberMode.NopGenerated
            ? null
            : PrestashopJson.Str(order, "reference")?.Trim();
        // Outside NopGenerated, an empty reference falls back to the order id, so a number is
        // always produced.
        if (context.Settings.OrderNumberMode != OrderNumberMode.NopGenerated && string.IsNullOrEmpty(value))
        {
            value = PrestashopJson.Id(order).ToString(CultureInfo.InvariantCulture);
        }

        // A null prefix concatenates as empty. Example: prefix " WEB- " and reference "ABC" give
        // "WEB-ABC", capped at 400 characters.
        return value is null ? null : CommonHelper.EnsureMaximumLength(context.Settings.OrderNumberPrefix?.Trim() + value, 400);
    }
}
