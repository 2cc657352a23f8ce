using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Webservice resources read page by page by the catalogue steps.
/// </summary>
public static class PsEndpoints
{
    /// <summary>Manufacturers (brands).</summary>
    public const string Manufacturers = PrestashopResources.Manufacturers;

    /// <summary>Suppliers.</summary>
    public const string Suppliers = PrestashopResources.Suppliers;
}
