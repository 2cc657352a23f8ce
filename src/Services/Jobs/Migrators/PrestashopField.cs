namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// PrestaShop fields of orders, customers, addresses and order lines read when an order's customer
/// or a placeholder product is made.
/// </summary>
public static class PrestashopField
{
    #region Orders

    public const string CustomerId = "id_customer";
    public const string OrderDate = "date_add";
    public const string Modified = "date_upd";

    #endregion

    #region Customers and addresses

    public const string Email = "email";
    public const string FirstName = "firstname";
    public const string LastName = "lastname";
    public const string Phone = "phone";
    public const string PhoneMobile = "phone_mobile";

    #endregion

    #region Order lines

    public const string ProductName = "product_name";
    public const string ProductReference = "product_reference";
    public const string ProductPriceTtc = "unit_price_tax_incl";
    public const string ProductPriceTe = "unit_price_tax_excl";

    #endregion
}
