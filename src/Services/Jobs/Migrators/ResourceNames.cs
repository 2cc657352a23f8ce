using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Webservice resources whose map keys ("{resource}/{id}") the redirects step reads.
/// </summary>
public static class ResourceNames
{
    /// <summary>Categories.</summary>
    public const string Categories = PrestashopResources.Categories;

    /// <summary>Products.</summary>
    public const string Products = PrestashopResources.Products;

    /// <summary>CMS pages, as the CMS pages step keys them.</summary>
    public const string CmsPages = "cms";

    /// <summary>Manufacturers (brands).</summary>
    public const string Manufacturers = PrestashopResources.Manufacturers;

    /// <summary>Suppliers.</summary>
    public const string Suppliers = PrestashopResources.Suppliers;
}
