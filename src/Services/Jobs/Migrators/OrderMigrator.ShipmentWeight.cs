/*
 * Reads the weight from a PrestaShop order-carrier row and converts it to the store's base weight
 * unit, returning null when the row has no weight.
 */
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core.Domain.Addresses;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    private async Task<decimal?> GetShipmentWeightAsync(MigrationContext context, JsonElement orderCarrier)
    {
        decimal? rawWeight = PrestashopJson.Dec(orderCarrier, "weight");
        if (rawWeight == null) return null;
        // The source unit comes from the PrestaShop shop, and null is passed when the context has
        // no shop; only the converted value is kept and the second tuple item is dropped.
        var (value, _) = await _services.WeightHelper.ToBaseWeightAsync(rawWeight.Value, context.Shop?.WeightUnit);
        return value;
    }
}
