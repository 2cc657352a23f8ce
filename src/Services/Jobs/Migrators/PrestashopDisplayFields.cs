namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// PrestaShop fields the product step reads from products and their child rows.
/// </summary>
public static class PrestashopDisplayFields
{
    /// <summary>Gets the field of a child row that holds its product id.</summary>
    public const string IdProduct = "id_product";

    /// <summary>Gets the field of a stock row that holds its combination id, 0 for the product.</summary>
    public const string ProductAttributeId = "id_product_attribute";

    /// <summary>Gets the product field telling whether the product has customization fields.</summary>
    public const string Customizable = "customizable";

    /// <summary>Gets the name of a tag.</summary>
    public const string Name = "name";

    /// <summary>Gets the language of a tag.</summary>
    public const string IdLang = "id_lang";
}
