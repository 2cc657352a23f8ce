using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit;

/// <summary>
/// Represents plugin constants
/// </summary>
public class PrestashopMigrationDefaults
{
    /// <summary>
    /// Gets the maximum length of an identity
    /// </summary>
    public const int IdMaxLength = 255;

    #region Plugin

    /// <summary>
    /// Gets the table names of the plugin's entities
    /// </summary>
    public static string MigrationRunTable => "ZENDATRA_PrestashopMigration_Run";
    public static string MigrationStepTable => "ZENDATRA_PrestashopMigration_Step";
    public static string MigrationStagingTable => "ZENDATRA_PrestashopMigration_Staging";
    public static string MigrationMapTable => "ZENDATRA_PrestashopMigration_Map";
    public static string MigrationRedirectTable => "ZENDATRA_PrestashopMigration_Redirect";
    public static string MigrationLogTable => "ZENDATRA_PrestashopMigration_Log";

    /// <summary>
    /// Gets the plugin system name
    /// </summary>
    public static string SystemName => "MelveVo.PrestashopMigrationToolkit";

    /// <summary>
    /// Gets the name of the configuration route
    /// </summary>
    public static string ConfigurationRouteName => "Plugin.Misc.PrestashopMigrationToolkit.Configuration";

    /// <summary>
    /// Gets the name of the dashboard route
    /// </summary>
    public static string DashboardRouteName => "Plugin.Misc.PrestashopMigrationToolkit.Dashboard";

    /// <summary>
    /// Gets the base path of the plugin's own routes (its first segment is never redirected)
    /// </summary>
    public static string RouteBasePath => "Admin/PrestashopMigration";

    /// <summary>
    /// Gets the prefix of the synthetic source path of an over-URLed Prestashop product URL ('/__product__/N--ATTRIBUTE')
    /// </summary>
    public static string ProductRedirectSourcePrefix => "/__product__/";

    /// <summary>
    /// Gets the prefix of the plugin resources
    /// </summary>
    public static string ResourcePrefix => "Plugins.Misc.PrestashopMigrationToolkit.";

    /// <summary>
    /// Gets the watchdog task settings (checks whether an interrupted import run can be resumed)
    /// </summary>
    public static (string name, string Type, int seconds) WatchdogTask =>
        (
            name: $"{SystemName} Watchdog",
            Type: "MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.MigrationWatchdogTask",
            seconds: 5 * 60
        );

    /// <summary>
    /// Gets the path of the nopCommerce site root that redirect targets are built on
    /// </summary>
    public static string NopRootPath => "/";

    /// <summary>
    /// Gets the relative Prestashop API path
    /// </summary>
    public static string ApiPath => "api";

    /// <summary>
    /// Gets the image type of storefront product image URLs when no image type name is set
    /// </summary>
    public static string DefaultImageTypeName => "large_default";

    /// <summary>
    /// Gets the HTTP User-Agent sent to Prestashop
    /// </summary>
    public static string UserAgent => $"Mozilla/5.0 (compatible; {SystemName}; +https://toolkit.example/100)";

    /// <summary>
    /// Gets the default read page size
    /// </summary>
    public static int DefaultPageSize => 100;

    /// <summary>
    /// Gets the maximum read page size hard cap
    /// </summary>
    public static int MaxPageSize => 500;

    /// <summary>
    /// Gets the read page size used for content-heavy resources
    /// </summary>
    public static int MaxHeavyPageSize => 50;

    /// <summary>
    /// Gets the number of record IDs requested per child lookup filter
    /// </summary>
    public static int ChildIdsPerRequest => 100;

    /// <summary>
    /// Gets the maximum attempts per single API request
    /// </summary>
    public static int MaxAttemptsPerRequest => 5;

    /// <summary>
    /// Gets the maximum followed redirects per request
    /// </summary>
    public static int MaxRedirects => 3;

    /// <summary>
    /// Gets the maximum wait time between retries, in seconds
    /// </summary>
    public static int MaxRetryWaitSeconds => 60;

    /// <summary>
    /// Gets the default read, connect and write request timeout, in seconds
    /// </summary>
    public static int DefaultRequestTimeoutSeconds => 120;

    /// <summary>
    /// Gets the prefix of the PrestaShop configuration keys holding order state ids (PS_OS_CANCELED, ...)
    /// </summary>
    public static string OrderStateConfigurationPrefix => "PS_OS_";

    /// <summary>
    /// Gets the cache key used to serialize concurrent import runs
    /// </summary>
    public static string RunLockKey => $"{SystemName}.RunLock";

    /// <summary>
    /// Gets the time after which an unreleased run lock is considered expired
    /// </summary>
    public static TimeSpan RunLockExpiration => TimeSpan.FromMinutes(10);

    /// <summary>
    /// Gets the interval at which a running import refreshes its run lock
    /// </summary>
    public static TimeSpan HeartbeatInterval => TimeSpan.FromSeconds(30);

    /// <summary>
    /// Gets the time a watchdog waits to detect a live run before resuming
    /// </summary>
    public static TimeSpan StartWait => TimeSpan.FromSeconds(10);

    /// <summary>
    /// Gets the row count per staging SQL multi-row insert
    /// </summary>
    public static int StagingInsertBatch => 500;

    /// <summary>
    /// Gets the nop record count per insert batch
    /// </summary>
    public static int LoadBatchProducts => 100;

    public static int LoadBatchCustomers => 200;

    public static int LoadBatchOrders => 50;

    public static int LoadBatchDefault => 200;

    /// <summary>
    /// Gets the row count per SQL WHERE IN and join batch
    /// </summary>
    public static int SqlInChunk => 500;

    /// <summary>
    /// Gets the minimum processed records before the error threshold applies
    /// </summary>
    public static int ErrorThresholdMinimumProcessed => 20;

    /// <summary>
    /// Gets the number of sample transformations captured in a dry run
    /// </summary>
    public static int DryRunSamples => 20;

    /// <summary>
    /// Gets the maximum characters of a failed response body written to the log
    /// </summary>
    public static int MaxLoggedBodyLength => 100000;

    /// <summary>
    /// Gets the domain used for placeholder email addresses
    /// </summary>
    public static string PlaceholderEmailDomain => "placeholder.invalid";

    /// <summary>
    /// Gets the prefix of the placeholder email of an order whose customer has no usable email
    /// </summary>
    public static string PlaceholderEmailPrefix => "order-";

    /// <summary>
    /// Gets the name of a placeholder product whose order line has no product name
    /// </summary>
    public static string NameFallback => "Deleted product";

    /// <summary>
    /// Gets the run bag key of the default product template id
    /// </summary>
    public static string DependencyDefaultTemplateId => "DefaultProductTemplate";

    /// <summary>
    /// Gets the SKU prefix for generated placeholder products
    /// </summary>
    public static string PlaceholderSkuPrefix => "deleted-product-";

    /// <summary>
    /// Gets the prefix of synthetic native Prestashop identities
    /// </summary>
    public static string SyntheticIdPrefix => "synthetic-";

    /// <summary>
    /// Gets the identity prefix of placeholder records rebuilt from orders
    /// </summary>
    public static string DeletedProductIdPrefix => "deleted-product-";

    public static string GuestEmailIdPrefix => "guest-email-";

    public static string CategoryImageIdPrefix => "placeholder-";

    public static string ManufacturerImageIdPrefix => "manufacturer-";

    /// <summary>
    /// Gets the entity name of imported manufacturers in the map and in their URL records
    /// </summary>
    public static string ManufacturerEntityName => "Manufacturer";

    public static string SupplierImageIdPrefix => "supplier-";

    public static string SampleDownloadIdPrefix => "sample-";

    public static string TierPriceIdPrefix => "tier-";

    public static string CustomizationAttributeId => "_customization";

    public static string NopMenuIdPrefix => "menu-";

    /// <summary>
    /// Gets the identity format of a computed product value
    /// </summary>
    public static string ProductValueIdFormat => "{0}-{1}-{2}";

    /// <summary>
    /// Gets the identity format of a product image rebuilt from the product row
    /// </summary>
    public static string ProductImageIdFormat => "{0}-{1}";

    public static string CustomizationAttributeName => "Customization";

    /// <summary>
    /// Gets the webservice resource of products, the prefix of their staging and map ids
    /// </summary>
    public static string ProductsResource => Services.Prestashop.PrestashopResources.Products;

    /// <summary>
    /// Gets the field holding the product id in an item of a product's pack association
    /// </summary>
    public static string PackItemProductIdField => "id";

    /// <summary>
    /// Gets the map entity name of a product sample download
    /// </summary>
    public static string SampleDownloadEntityName => nameof(Nop.Core.Domain.Media.Download);

    /// <summary>
    /// Names of the product associations read as related products
    /// </summary>
    public static class Association
    {
        /// <summary>
        /// Gets the association of a product's accessories
        /// </summary>
        public static string Accessories => "accessories";

        /// <summary>
        /// Gets the association of a pack's component products
        /// </summary>
        public static string ProductBundle => "product_bundle";
    }

    public static string PaymentMethodSystemName => SystemName;

    public static string PaymentMethodModulePrefix => $"{SystemName}.";

    public static string ShippingRateComputationMethodSystemName => SystemName;

    public static string GroupRoleSystemNamePrefix => $"{SystemName}.Role.";

    public static string CmsTopicSystemNamePrefix => $"{SystemName}.CMS.";

    public static string ReservedSlugSuffixFormat => "-{0}";

    public static int NewSlugMaxLength => 200;

    /// <summary>
    /// Gets the customer attribute set when the password recovery email of an imported customer was queued (its UTC time) or could not be (the reason)
    /// </summary>
    public static string PasswordRecoverySentAttribute => $"{SystemName}.PasswordRecoverySent";

    /// <summary>
    /// Gets the customer attribute (the run id) of an imported customer whose password recovery email is still to be sent
    /// </summary>
    public static string PasswordRecoveryPendingAttribute => $"{SystemName}.PasswordRecoveryPending";

    #endregion
    #region Route cache

    /// <summary>
    /// Gets the cache key storing the active redirect rows of a store
    /// </summary>
    /// <remarks>
    /// {0} : store id
    /// </remarks>
    public static CacheKey RedirectCacheKey => new("Nop.prestashopmigrationtoolkit.redirect.allnames-{0}");

    /// <summary>
    /// Gets the cache key storing the nopCommerce entity per Prestashop id
    /// </summary>
    /// <remarks>
    /// {0} : store id, {1} : entity type, {2} : Prestashop id
    /// </remarks>
    public static CacheKey RedirectIdCacheKey => new("Nop.prestashopmigrationtoolkit.redirect.allids-{0}-{1}-{2}");

    /// <summary>
    /// Gets the cache key storing the nopCommerce entity per Prestashop handle
    /// </summary>
    /// <remarks>
    /// {0} : store id, {1} : entity type, {2} : handle
    /// </remarks>
    public static CacheKey RedirectHandleCacheKey => new("Nop.prestashopmigrationtoolkit.redirect.allhandles-{0}-{1}-{2}");

    /// <summary>
    /// Gets the cache key storing the Prestashop language codes of a store
    /// </summary>
    /// <remarks>
    /// {0} : store id
    /// </remarks>
    public static CacheKey RedirectLanguagesCacheKey => new("Nop.prestashopmigrationtoolkit.redirect.alllanguages-{0}");

    /// <summary>
    /// Gets the cache key prefix for redirect lookups
    /// </summary>
    public static string RedirectCachePrefix => "Nop.prestashopmigrationtoolkit.redirect.";

    #endregion

    #region Connection cache

    /// <summary>
    /// Gets the cache key storing the connection check
    /// </summary>
    public static CacheKey ConnectionCacheKey => new("Nop.prestashopmigrationtoolkit.connection.all");

    /// <summary>
    /// Gets the cache key prefix for connection reads
    /// </summary>
    public static string ConnectionCachePrefix => "Nop.prestashopmigrationtoolkit.connection.";

    #endregion

    public static string HideConnectionBlock => $"{SystemName}.HideConnectionBlock";

    public static string HideCatalogBlock => $"{SystemName}.HideCatalogBlock";

    public static string HideCustomersBlock => $"{SystemName}.HideCustomersBlock";

    public static string HideOrdersBlock => $"{SystemName}.HideOrdersBlock";

    public static string HideContentBlock => $"{SystemName}.HideContentBlock";

    public static string HideJobBlock => $"{SystemName}.HideJobBlock";

    public static string HideDebugBlock => $"{SystemName}.HideDebugBlock";

    public static string HideMapSearchBlock => $"{SystemName}.HideMapSearchBlock";

    public static string HideRedirectSearchBlock => $"{SystemName}.HideRedirectSearchBlock";

    public static string HideLogSearchBlock => $"{SystemName}.HideLogSearchBlock";

    /// <summary>
    /// Gets the minimum accepted Prestashop version
    /// </summary>
    public static Version MinimumPrestashopVersion { get; } = new(1, 7, 0);

    /// <summary>
    /// Gets the Prestashop resources the plugin depends upon
    /// </summary>
    public static string[] RequiredResources { get; } =
        [
            "customers",
            "addresses",
            "products",
            "categories",
            "combinations",
            "product_option_values",
            "image_types",
            "orders",
            "order_details",
            "order_histories",
            "order_payments",
            "order_carriers",
            "products_lang",
            "categories_lang",
            "currencies",
            "languages",
            "manufacturers"
        ];

    /// <summary>
    /// Gets the Prestashop resources imported when present
    /// </summary>
    public static string[] RecommendedResources { get; } =
        [
            "customizations",
            "attachments",
            "product_attachments",
            "product_customization_fields",
            "warehouse_product_location",
            "specific_prices",
            "specific_price_rules",
            "order_detail_taxes",
            "taxes",
            "tax_rules",
            "tax_rule_groups",
            "specific_price_rule_conditions",
            "order_invoices",
            "order_slips",
            "order_cart_rules",
            "order_return",
            "order_return_detail",
            "cart_rules",
            "customer_threads",
            "customer_messages",
            "customer_message_sync_imap",
            "cms",
            "cms_lang",
            "deleted_objects",
            "guests"
        ];

    /// <summary>
    /// Gets the Prestashop configuration keys read from the shop
    /// </summary>
    public static string[] PrestashopConfigurationNames { get; } =
        [
            "PS_SHOP_NAME",
            "PS_SHOP_EMAIL",
            "PS_SHOP_DOMAIN",
            "PS_SHOP_DOMAIN_SSL",
            "PS_SHOP_COUNTRY_ID",
            "PS_COUNTRY_DEFAULT",
            "PS_LOCALE_LANGUAGE",
            "PS_LANG_DEFAULT",
            "PS_CURRENCY_DEFAULT",
            "PS_CURRENCY_ISO_CODE",
            "PS_SSL_ENABLED",
            "PS_SSL_ENABLED_EVERYWHERE",
            "PS_REWRITING_SETTINGS",
            "PS_GUEST_CHECKOUT_ENABLED",
            "PS_RESTRICT_DELIVERED_COUNTRIES",
            "PS_TAX",
            "PS_DISPLAY_TAXES_LABEL",
            "PS_TAX_ADDRESS_TYPE",
            "PS_USE_TAX",
            "PS_CART_RULE_FEATURE_ACTIVE",
            "PS_SPECIFIC_PRICE_PRIORITIES",
            "PS_CUSTOMER_GROUP_DEFAULT",
            "PS_GROUP_FEATURE_ACTIVE",
            "PS_DECIMALS",
            "PS_ALLOW_HTML_IFRAME",
            "PS_PASSWD_RESET_VALIDITY",
            "PS_ORDER_RECURSE_EXPIRED_LINKS",
            "PS_ORDER_RETURN_NB_DAYS",
            "PS_VERSION_DB",
            "PS_TIMEZONE",
            "PS_WEIGHT_UNIT",
            "PS_DIMENSION_UNIT",
            "PS_ROUTE_product_rule",
            "PS_ROUTE_category_rule",
            "PS_ROUTE_cms_rule",
            "PS_ROUTE_manufacturer_rule",
            "PS_ROUTE_supplier_rule",
            "PS_ORDER_OUT_OF_STOCK",
            "PS_STOCK_MANAGEMENT",
            "PS_MULTISHOP_FEATURE_ACTIVE",
            "PS_HOME_CATEGORY",
            "PS_ROOT_CATEGORY",
            "PS_UNIDENTIFIED_GROUP",
            "PS_GUEST_GROUP",
            "PS_CUSTOMER_GROUP"
        ];

    /// <summary>
    /// Gets the query keys left out when a redirect keeps the query string
    /// </summary>
    public static string[] DroppedQueryKeys { get; } =
        [
            "date",
            "ws_key",
            "email",
            "logout",
            "orderby",
            "email_create",
            "orderway",
            "contact_token",
            "is_new_customer",
            "back",
            "SubmitCreate",
            "lang",
            "filter",
            "page",
            "lastname",
            "limit",
            "contact",
            "order_status_id"
        ];

    /// <summary>
    /// Gets the controller route handler parameters
    /// </summary>
    public static string[] LegacyControllerParameters { get; } =
        [
            "order_status_id",
            "contact",
            "is_new_customer",
            "back",
            "SubmitCreate",
            "lang",
            "id_product",
            "id_category",
            "id_cms",
            "id_manufacturer",
            "id_supplier",
            "controller"
        ];
}
