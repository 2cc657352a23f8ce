/*
 * Holds the migration options as one nopCommerce settings object, with no logic of its own.
 * Because it implements ISettings, nopCommerce's settings service loads and saves each public
 * property as a separate stored key derived from the class and property names. A freshly
 * constructed instance holds only language defaults: false, 0, null, or the enum member whose
 * value is zero. The class does no validation and no cross-checks between properties. For example,
 * OrdersFromDateUtc may be later than OrdersToDateUtc, PageSize or RequestTimeoutSeconds may be 0,
 * and FixedPassword may be empty while PasswordMode requires it, so any range or dependency rules
 * must be enforced wherever these values are read.
 */
namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit;

using System;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using Nop.Core;
using Nop.Core.Configuration;

/// <summary>
/// Represents PrestaShop migration-toolkit settings.
/// </summary>
public class PrestashopMigrationSettings : ISettings
{
    /// <summary>
    ///     Enable PrestaShop migration-toolkit
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    ///     The PrestaShop source mode.
    /// </summary>
    public PrestashopSourceMode SourceMode { get; set; }

    /// <summary>
    ///     The base URL of the source store, for example http://localhost:8080/ or https://old-shop.example.com/.
    /// </summary>
    public string StoreUrl { get; set; }

    /// <summary>
    ///     PrestaShop XML WebService API key.
    /// </summary>
    public string WebserviceKey { get; set; }

    /// <summary>
    ///     Key of the companion PrestaShop export module.
    /// </summary>
    public string ExportModuleKey { get; set; }

    /// <summary>
    ///     Fallback for servers that block Authorization headers. Not recommended, because the key can appear in server logs.
    /// </summary>
    public bool UseKeyInQueryString { get; set; }

    /// <summary>
    ///     PrestaShop shop ID.
    /// </summary>
    public int ShopId { get; set; }

    /// <summary>
    ///     Time zone id to use when converting PrestaShop date-only values that do not include an explicit time zone.
    /// </summary>
    public string ShopTimeZoneId { get; set; }

    /// <summary>
    ///     The PrestaShop back-office folder name.
    /// </summary>
    public string AdminFolderName { get; set; }

    /// <summary>
    ///     When enabled, imported entities are limited to the target nopCommerce store.
    /// </summary>
    public bool LimitToTargetStore { get; set; }

    /// <summary>
    ///     Import PrestaShop tax rule groups as nopCommerce tax categories.
    /// </summary>
    public bool ImportTaxRuleGroups { get; set; }

    /// <summary>
    ///     Optional nopCommerce tax category id for products whose PrestaShop tax rule group is unavailable.
    /// </summary>
    public int DefaultTaxCategoryId { get; set; }

    /// <summary>
    ///     How PrestaShop product prices are treated with respect to tax.
    /// </summary>
    public ProductPriceTaxMode ProductPriceTaxMode { get; set; }

    /// <summary>
    ///     Import PrestaShop manufacturers/brands as nopCommerce manufacturers.
    /// </summary>
    public bool ImportManufacturers { get; set; }

    /// <summary>
    ///     Reuse an existing nopCommerce manufacturer with the same name.
    /// </summary>
    public bool MatchExistingManufacturersByName { get; set; }

    /// <summary>
    ///     Controls PrestaShop suppliers.
    /// </summary>
    public SupplierMode SupplierMode { get; set; }

    /// <summary>
    ///     Import PrestaShop categories as nopCommerce categories.
    /// </summary>
    public bool ImportCategories { get; set; }

    /// <summary>
    ///     Reuse an existing nopCommerce category with the same SEO slug.
    /// </summary>
    public bool MatchExistingCategoriesBySlug { get; set; }

    /// <summary>
    ///     Optional parent category id for imported PrestaShop root categories.
    /// </summary>
    public int CategoriesParentCategoryId { get; set; }

    /// <summary>
    ///     Also import disabled PrestaShop categories.
    /// </summary>
    public bool ImportInactiveCategories { get; set; }

    /// <summary>
    ///     Import PrestaShop features as nopCommerce specification attributes.
    /// </summary>
    public bool ImportFeatures { get; set; }

    /// <summary>
    ///     Import PrestaShop attributes as nopCommerce product attributes.
    /// </summary>
    public bool ImportAttributes { get; set; }

    /// <summary>
    ///     When an attribute group is detected as a color group, use it as color-square swatches.
    /// </summary>
    public bool UseColorSquaresForColorGroups { get; set; }

    /// <summary>
    ///     Import PrestaShop products as nopCommerce products.
    /// </summary>
    public bool ImportProducts { get; set; }

    /// <summary>
    ///     Controls whether imported products are created published or left hidden for an admin to review and publish.
    /// </summary>
    public ProductPublishMode ProductPublishMode { get; set; }

    /// <summary>
    ///     Also import disabled PrestaShop products.
    /// </summary>
    public bool ImportInactiveProducts { get; set; }

    /// <summary>
    ///     Import PrestaShop combinations as nopCommerce product attribute combinations.
    /// </summary>
    public bool ImportCombinations { get; set; }

    /// <summary>
    ///     Existing nopCommerce product matching strategy.
    /// </summary>
    public MatchExistingProductsBy MatchExistingProductsBy { get; set; }

    /// <summary>
    ///     Import PrestaShop product tags.
    /// </summary>
    public bool ImportTags { get; set; }

    /// <summary>
    ///     Import PrestaShop accessories as nopCommerce related products.
    /// </summary>
    public bool ImportAccessoriesAsRelatedProducts { get; set; }

    /// <summary>
    ///     Import PrestaShop pack components as nopCommerce related products.
    /// </summary>
    public bool ImportPackComponentsAsRelatedProducts { get; set; }

    /// <summary>
    ///     Import PrestaShop product customization fields as nopCommerce product attributes.
    /// </summary>
    public bool ImportCustomizationFields { get; set; }

    /// <summary>
    ///     Import PrestaShop attachments as nopCommerce downloads/uploaded files.
    /// </summary>
    public bool ImportAttachments { get; set; }

    /// <summary>
    ///     Import PrestaShop specific prices.
    /// </summary>
    public bool ImportSpecificPrices { get; set; }

    /// <summary>
    ///     Controls how PrestaShop reduction_price is used.
    /// </summary>
    public SpecificPriceSaleMode SpecificPriceSaleMode { get; set; }

    /// <summary>
    ///     Strip scripts from PrestaShop HTML-like texts before importing them.
    /// </summary>
    public bool SanitizeHtml { get; set; }

    /// <summary>
    ///     Download PrestaShop product and category images.
    /// </summary>
    public bool DownloadImages { get; set; }

    /// <summary>
    ///     Controls whether PrestaShop images are downloaded through the webservice or from storefront URLs.
    /// </summary>
    public ImageSourceMode ImageSourceMode { get; set; }

    /// <summary>
    ///     Optional PrestaShop image type, for example large, medium, small, thickbox.
    /// </summary>
    public string ImageTypeName { get; set; }

    /// <summary>
    ///     Number of product image downloads to run at the same time. Keep low for shared hosting.
    /// </summary>
    public int ImageDownloadParallelism { get; set; }

    /// <summary>
    ///     Skip product images larger than this many MB.
    /// </summary>
    public int SkipImagesLargerThanMb { get; set; }

    /// <summary>
    ///     Also import combination-specific PrestaShop images.
    /// </summary>
    public bool ImportCombinationImagesAsCombinationPictures { get; set; }

    /// <summary>
    ///     Delete sourced product pictures that are no longer present in PrestaShop.
    /// </summary>
    public bool RemoveMissingPictures { get; set; }

    /// <summary>
    ///     Import PrestaShop stock quantities.
    /// </summary>
    public bool ImportStock { get; set; }

    /// <summary>
    ///     Allow products with backorders if PrestaShop says out-of-stock orders are allowed.
    /// </summary>
    public bool AllowBackordersForAllowOrders { get; set; }

    /// <summary>
    ///     Optional existing warehouse id assigned to imported product stock.
    /// </summary>
    public int DefaultWarehouseId { get; set; }

    /// <summary>
    ///     Import PrestaShop multilanguage texts as nopCommerce localized properties.
    /// </summary>
    public bool ImportTranslations { get; set; }

    /// <summary>
    ///     Update fields and children that already exist.
    /// </summary>
    public bool OverwriteExisting { get; set; }

    /// <summary>
    ///     Update only records with changed source hash when a hash is available.
    /// </summary>
    public bool UpdateOnlyChanged { get; set; }

    /// <summary>
    ///     Allow the plugin to update fields that admins may edit manually later.
    /// </summary>
    public bool OverwriteAdminEditableFields { get; set; }

    /// <summary>
    ///     Import PrestaShop customer groups as nopCommerce customer roles.
    /// </summary>
    public bool ImportCustomerGroups { get; set; }

    /// <summary>
    ///     Import the PrestaShop default customer group as a customer role.
    /// </summary>
    public bool ImportDefaultGroupAsRole { get; set; }

    /// <summary>
    ///     Import PrestaShop customers as nopCommerce customers.
    /// </summary>
    public bool ImportCustomers { get; set; }

    /// <summary>
    ///     Also import disabled PrestaShop customers.
    /// </summary>
    public bool ImportInactiveCustomers { get; set; }

    /// <summary>
    ///     Also import PrestaShop customers marked deleted.
    /// </summary>
    public bool ImportDeletedCustomers { get; set; }

    /// <summary>
    ///     Import PrestaShop guest checkout records as nopCommerce guest customers.
    /// </summary>
    public bool ImportGuestCustomersAsGuests { get; set; }

    /// <summary>
    ///     Controls what the plugin does with PrestaShop password hashes.
    /// </summary>
    public PasswordMode PasswordMode { get; set; }

    /// <summary>
    ///     Required only when PasswordMode=FixedPasswordFromSetting.
    /// </summary>
    public string FixedPassword { get; set; }

    /// <summary>
    ///     Send password recovery only to imported customers who ordered.
    /// </summary>
    public bool SendPasswordRecoveryOnlyToCustomersWithOrders { get; set; }

    /// <summary>
    ///     Customer role assigned to imported PrestaShop customers.
    /// </summary>
    public string DefaultCustomerRoleSystemName { get; set; }

    /// <summary>
    ///     Optional extra role applied to all migrated customers. Leave empty if not needed.
    /// </summary>
    public string ExtraCustomerRoleSystemName { get; set; }

    /// <summary>
    ///     Allow imported customers whose PrestaShop email fails normal nopCommerce registration validation.
    /// </summary>
    public bool AllowInvalidEmails { get; set; }

    /// <summary>
    ///     Import PrestaShop newsletter subscription flags.
    /// </summary>
    public bool ImportNewsletterSubscriptions { get; set; }

    /// <summary>
    ///     Import PrestaShop customer addresses.
    /// </summary>
    public bool ImportAddresses { get; set; }

    /// <summary>
    ///     Import PrestaShop orders and order lines.
    /// </summary>
    public bool ImportOrders { get; set; }

    /// <summary>
    ///     Optional lower bound for order date, UTC.
    /// </summary>
    public DateTime? OrdersFromDateUtc { get; set; }

    /// <summary>
    ///     Optional upper bound for order date, UTC.
    /// </summary>
    public DateTime? OrdersToDateUtc { get; set; }

    /// <summary>
    ///     Import unpaid orders.
    /// </summary>
    public bool ImportUnpaidOrders { get; set; }

    /// <summary>
    ///     Import cancelled orders.
    /// </summary>
    public bool ImportCancelledOrders { get; set; }

    /// <summary>
    ///     Controls how imported orders are numbered.
    /// </summary>
    public OrderNumberMode OrderNumberMode { get; set; }

    /// <summary>
    ///     Optional order number prefix.
    /// </summary>
    public string OrderNumberPrefix { get; set; }

    /// <summary>
    ///     Import order amounts in the nopCommerce primary store currency.
    /// </summary>
    public bool OrderAmountsInDefaultCurrency { get; set; }

    /// <summary>
    ///     Fallback when the PrestaShop shop currency does not exist in nopCommerce.
    /// </summary>
    public UnknownCurrencyMode UnknownCurrencyMode { get; set; }

    /// <summary>
    ///     Import PrestaShop payment module as a payment method name on orders.
    /// </summary>
    public bool PaymentMethodFromModule { get; set; }

    /// <summary>
    ///     Import PrestaShop order carriers as nopCommerce shipments.
    /// </summary>
    public bool CreateShipmentsFromOrderCarriers { get; set; }

    /// <summary>
    ///     Import PrestaShop order status-log messages as order notes.
    /// </summary>
    public bool ImportOrderNotes { get; set; }

    /// <summary>
    ///     Import PrestaShop customer messages as order notes.
    /// </summary>
    public bool ImportCustomerMessagesAsOrderNotes { get; set; }

    /// <summary>
    ///     Show imported PrestaShop order notes to customers in nopCommerce.
    /// </summary>
    public bool ShowCustomerMessagesToCustomer { get; set; }

    /// <summary>
    ///     Import PrestaShop order slips as refunds where possible.
    /// </summary>
    public bool ImportOrderSlipsAsRefunds { get; set; }

    /// <summary>
    ///     Create hidden placeholder products for deleted PrestaShop products referenced by orders.
    /// </summary>
    public bool PlaceholderProductsForDeletedProducts { get; set; }

    /// <summary>
    ///     Subtract stock for imported historical orders.
    /// </summary>
    public bool AdjustStockOnOrderImport { get; set; }

    /// <summary>
    ///     Import PrestaShop cart rules / discount codes as nopCommerce discounts.
    /// </summary>
    public bool ImportCartRules { get; set; }

    /// <summary>
    ///     Import cart rules restricted to one PrestaShop customer.
    /// </summary>
    public bool ImportCustomerSpecificCartRules { get; set; }

    /// <summary>
    ///     Create nopCommerce discount-usage history for imported historical orders.
    /// </summary>
    public bool RecordDiscountUsage { get; set; }

    /// <summary>
    ///     Import PrestaShop CMS pages as nopCommerce topics.
    /// </summary>
    public bool ImportCmsPages { get; set; }

    /// <summary>
    ///     Also import inactive PrestaShop CMS pages.
    /// </summary>
    public bool ImportInactiveCmsPages { get; set; }

    /// <summary>
    ///     Default nopCommerce topic template for imported CMS topics.
    /// </summary>
    public int TopicTemplateId { get; set; }

    /// <summary>
    ///     Import PrestaShop URL rewrite data as nopCommerce slugs and redirects.
    /// </summary>
    public bool ImportRedirects { get; set; }

    /// <summary>
    ///     Enable redirects for imported legacy URLs.
    /// </summary>
    public bool RedirectsEnabled { get; set; }

    /// <summary>
    ///     HTTP status code used for imported redirects.
    /// </summary>
    public int RedirectStatusCode { get; set; }

    /// <summary>
    ///     Preserve the request query string when redirects are used.
    /// </summary>
    public bool RedirectPreserveQueryString { get; set; }

    /// <summary>
    ///     Redirect PrestaShop legacy query URLs (index.php?id_product=...).
    /// </summary>
    public bool RedirectLegacyUrls { get; set; }

    /// <summary>
    ///     Also create redirect rows for the source URLs of imported entities.
    /// </summary>
    public bool MaterializeEntityRedirects { get; set; }

    /// <summary>
    ///     Number of source items to fetch per request.
    /// </summary>
    public int PageSize { get; set; }

    /// <summary>
    ///     HTTP timeout for PrestaShop requests.
    /// </summary>
    public int RequestTimeoutSeconds { get; set; }

    /// <summary>
    ///     Mark a run failed when more than this percentage of records fail.
    /// </summary>
    public int FailOnErrorThresholdPercent { get; set; }

    /// <summary>
    ///     Which migration log levels are kept.
    /// </summary>
    public MigrationLogMode LogMode { get; set; }

    /// <summary>
    ///     Minutes after which a migration run is considered stale.
    /// </summary>
    public int StaleAfterMinutes { get; set; }

    /// <summary>
    ///     Automatically continue an interrupted migration on the next start.
    /// </summary>
    public bool AutoResumeAfterRestart { get; set; }

    /// <summary>
    ///     Days to keep staging payloads.
    /// </summary>
    public int StagingRetentionDays { get; set; }

    /// <summary>
    ///     Number of migrated customers processed per password recovery batch.
    /// </summary>
    public int PasswordRecoveryBatchSize { get; set; }

    /// <summary>
    ///     Days to keep migration logs.
    /// </summary>
    public int LogRetentionDays { get; set; }

    /// <summary>
    /// A plain boolean option with no documented meaning in this class; it defaults to false until
    /// a stored value is loaded. Unlike every other property, its name starts with a lowercase
    /// letter, but it is still persisted like the others. Its stored key is built from the property
    /// name, so renaming it would leave any previously saved value behind under the old key, and
    /// the option would read as false again.
    /// </summary>
    public bool showDebugInfo { get; set; }

    /// <summary>
    ///     Version of the settings.
    /// </summary>
    public int Version { get; set; }
}
