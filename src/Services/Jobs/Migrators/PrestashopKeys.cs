namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// PrestaShop fields the order date window is read from.
/// </summary>
public static class PrestashopKeys
{
    /// <summary>Gets the field holding the date an order was placed.</summary>
    public const string Date = "date_add";
}
