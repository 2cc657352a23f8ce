/*
 * Gives the product step its own names for PrestashopResources constants; because both sides are
 * const, the values are copied in at compile time.
 */
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Webservice resources the product step reads.
/// </summary>
public static class PrestashopEntityName
{
    public const string Products = PrestashopResources.Products;
    /// <summary>
    /// ProductAttributes resolves to the Combinations resource.
    /// </summary>
    public const string ProductAttributes = PrestashopResources.Combinations;
    public const string StockAvailables = PrestashopResources.StockAvailables;
    public const string SpecificPrices = PrestashopResources.SpecificPrices;
    public const string CustomizationFields = PrestashopResources.ProductCustomizationFields;
    public const string Attachments = PrestashopResources.Attachments;
    public const string Tags = PrestashopResources.Tags;
}
