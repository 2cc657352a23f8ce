namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;

/// <summary>
/// Names used when the shop information is read from the PrestaShop webservice: resources,
/// query values, field names, configuration keys and image types.
/// </summary>
public static class PrestashopApiConstants
{
    #region Resources

    public const string Configurations = PrestashopResources.Configurations;
    public const string Languages = PrestashopResources.Languages;
    public const string Currencies = PrestashopResources.Currencies;
    public const string Shops = PrestashopResources.Shops;
    public const string ShopUrls = PrestashopResources.ShopUrls;
    public const string OrderStates = PrestashopResources.OrderStates;
    public const string Carriers = PrestashopResources.Carriers;
    public const string Groups = PrestashopResources.Groups;
    public const string Countries = PrestashopResources.Countries;
    public const string States = PrestashopResources.States;

    #endregion

    #region Query values

    /// <summary>Gets the id field: display value of id-only reads and filter key of id ranges.</summary>
    public const string Id = "id";

    /// <summary>Gets the display value of reads that need every field of a row.</summary>
    public const string DisplayAll = "full";

    /// <summary>Gets the display value asking for full rows.</summary>
    public const string DisplayFull = "full";

    /// <summary>Gets the sort value ordering rows by ascending id.</summary>
    public const string IdSortAscending = "[id_ASC]";

    /// <summary>Gets the wrapper property of a JSON response that holds no rows.</summary>
    public const string Prestashop = "prestashop";

    #endregion

    #region Fields

    public const string Name = "name";
    public const string Value = "value";
    public const string IdShop = "id_shop";
    public const string IdShopGroup = "id_shop_group";
    public const string Language = "language";
    public const string IsoCode = "iso_code";
    public const string LanguageCode = "language_code";
    public const string Locale = "locale";
    public const string Active = "active";
    public const string ConversionRate = "conversion_rate";
    public const string Main = "main";
    public const string DomainSsl = "domain_ssl";
    public const string Domain = "domain";
    public const string PhysicalUri = "physical_uri";
    public const string VirtualUri = "virtual_uri";
    public const string Paid = "paid";
    public const string Shipped = "shipped";
    public const string Delivery = "delivery";
    public const string Logable = "logable";
    public const string Invoice = "invoice";
    public const string ModuleName = "module_name";
    public const string IdReference = "id_reference";
    public const string Delay = "delay";
    public const string Url = "url";
    public const string GroupName = "name";
    public const string Reduction = "reduction";
    public const string PriceDisplayMethod = "price_display_method";
    public const string ShowPrices = "show_prices";
    public const string ContainsStates = "contains_states";
    public const string IdCountry = "id_country";

    #endregion

    #region Configuration keys

    public const string ConfigVersion = "PS_VERSION_DB";
    public const string ConfigShopName = "PS_SHOP_NAME";
    public const string ConfigShopEmail = "PS_SHOP_EMAIL";
    public const string ConfigDefaultLanguage = "PS_LANG_DEFAULT";
    public const string ConfigDefaultCurrency = "PS_CURRENCY_DEFAULT";
    public const string ConfigDefaultCountry = "PS_COUNTRY_DEFAULT";
    public const string ConfigTimeZone = "PS_TIMEZONE";
    public const string ConfigWeightUnit = "PS_WEIGHT_UNIT";
    public const string ConfigDimensionUnit = "PS_DIMENSION_UNIT";
    public const string ConfigRewritingSettings = "PS_REWRITING_SETTINGS";
    public const string ConfigProductRoute = "PS_ROUTE_product_rule";
    public const string ConfigCategoryRoute = "PS_ROUTE_category_rule";
    public const string ConfigCmsRoute = "PS_ROUTE_cms_rule";
    public const string ConfigManufacturerRoute = "PS_ROUTE_manufacturer_rule";
    public const string ConfigSupplierRoute = "PS_ROUTE_supplier_rule";
    public const string ConfigOutOfStock = "PS_ORDER_OUT_OF_STOCK";
    public const string ConfigStockManagement = "PS_STOCK_MANAGEMENT";
    public const string ConfigMultishopActive = "PS_MULTISHOP_FEATURE_ACTIVE";
    public const string ConfigHomeCategory = "PS_HOME_CATEGORY";
    public const string ConfigRootCategory = "PS_ROOT_CATEGORY";
    public const string ConfigUnidentifiedGroup = "PS_UNIDENTIFIED_GROUP";
    public const string ConfigGuestGroup = "PS_GUEST_GROUP";
    public const string ConfigCustomerGroup = "PS_CUSTOMER_GROUP";
    public const string ConfigTaxEnabled = "PS_TAX";

    /// <summary>Gets the value of a switched-on configuration flag.</summary>
    public const string ConfigTrue = "1";

    /// <summary>Gets the value of a switched-off configuration flag.</summary>
    public const string ConfigFalse = "0";

    #endregion

    #region Images

    public const string ImageTypeImages = PrestashopResources.ProductImages;
    public const string ImageTypeCategories = PrestashopResources.CategoryImages;
    public const string ImageTypeManufacturers = PrestashopResources.ManufacturerImages;
    public const string ImageTypeSuppliers = PrestashopResources.SupplierImages;

    /// <summary>Gets the link rewrite of a storefront image URL when the row has none.</summary>
    public const string DefaultLinkRewrite = "image";

    #endregion
}
