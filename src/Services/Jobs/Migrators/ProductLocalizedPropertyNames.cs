/*
 * Lists PrestaShop multilingual product field names; each value is the source field, and the
 * constant name is the product property it fills.
 */
namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// PrestaShop multilingual product fields saved as product translations.
/// </summary>
public static class ProductLocalizedPropertyNames
{
    public const string Name = "name";
    public const string ShortDescription = "description_short";
    public const string FullDescription = "description";
    public const string MetaTitle = "meta_title";
    public const string MetaDescription = "meta_description";
    public const string MetaKeywords = "meta_keywords";
    /// <summary>
    /// The slug comes from link_rewrite, the same field SaveImagesAsync reads.
    /// </summary>
    public const string Slug = "link_rewrite";
}
