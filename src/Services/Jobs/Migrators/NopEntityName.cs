namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// nopCommerce entity names written to the map by the product step.
/// </summary>
public static class NopEntityName
{
    public const string ProductAttribute = nameof(Nop.Core.Domain.Catalog.ProductAttribute);
}
