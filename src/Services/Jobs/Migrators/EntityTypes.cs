using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core.Domain.Media;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Names the product step uses for the objects a product refers to: image types, map id resources,
/// associations and the map entity name of pictures.
/// </summary>
public static class EntityTypes
{
    public const string Products = PrestashopResources.ProductImages;
    public const string Pictures = nameof(Picture);
    public const string Categories = PrestashopResources.Categories;
    public const string Manufacturers = PrestashopResources.Manufacturers;
    public const string Tags = PrestashopResources.Tags;
}
