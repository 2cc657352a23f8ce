/*
 * Option and status enums for the migration runs and steps. Explicit values keep each member's
 * number fixed when members are reordered or added.
 */
namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;

public enum ImageSourceMode
{
    Webservice = 0,
    StorefrontUrl = 10
}

public enum MatchExistingProductsBy
{
    None = 0,
    Sku = 10,
    Slug = 20
}

/// <summary>
/// The values rise with severity (Info &lt; Warning &lt; Error), so comparing the numbers orders
/// the levels.
/// </summary>
public enum MigrationLogLevel
{
    Info = 10,
    Warning = 20,
    Error = 30
}

public enum MigrationLogMode
{
    All = 0,
    WarningsAndErrors = 10,
    ErrorsOnly = 20
}

public enum MigrationRunMode
{
    Preview = 0,
    Import = 10,
    Undo = 20,
    Clear = 30
}

public enum MigrationRunStatus
{
    Created = 0,
    Running = 10,
    Paused = 20,
    Completed = 30,
    CompletedWithErrors = 40,
    Failed = 50,
    Cancelled = 60,
    Interrupted = 70
}

public enum MigrationStepStatus
{
    Pending = 0,
    Extracting = 10,
    Extracted = 20,
    Loading = 30,
    Completed = 40,
    CompletedWithErrors = 50,
    Failed = 60,
    Skipped = 70,
    Cancelled = 80
}

/// <summary>
/// Steps 1–15 are numbered consecutively, and the maintenance steps Undo and Clear stand apart at
/// 90 and 91.
/// </summary>
public enum MigrationStepType
{
    Shop = 1,
    TaxRuleGroups = 2,
    Manufacturers = 3,
    Suppliers = 4,
    Categories = 5,
    Features = 6,
    Attributes = 7,
    Products = 8,
    Stock = 9,
    CustomerGroups = 10,
    Customers = 11,
    CartRules = 12,
    Orders = 13,
    CmsPages = 14,
    Redirects = 15,
    Undo = 90,
    Clear = 91
}

public enum OrderNumberMode
{
    PrestaShopReference = 0,
    PrestaShopId = 10,
    NopGenerated = 20
}

public enum PasswordMode
{
    RandomPasswordNoEmail = 0,
    RandomPasswordAndQueuePasswordRecovery = 10,
    FixedPasswordFromSetting = 20
}

public enum PrestashopEntityType
{
    Shop = 1,
    Language = 2,
    Currency = 3,
    Country = 4,
    State = 5,
    TaxRuleGroup = 6,
    TaxRule = 7,
    Tax = 8,
    Manufacturer = 9,
    Supplier = 10,
    Category = 11,
    Feature = 12,
    FeatureValue = 13,
    ProductOption = 14,
    ProductOptionValue = 15,
    Product = 16,
    Combination = 17,
    ProductImage = 18,
    StockAvailable = 19,
    SpecificPrice = 20,
    Tag = 21,
    Attachment = 22,
    CustomizationField = 23,
    CustomerGroup = 24,
    Customer = 25,
    Address = 26,
    CartRule = 27,
    Order = 28,
    OrderDetail = 29,
    OrderHistory = 30,
    OrderCarrier = 31,
    OrderPayment = 32,
    OrderSlip = 33,
    OrderCartRule = 34,
    CustomerThread = 35,
    CustomerMessage = 36,
    Carrier = 37,
    OrderState = 38,
    CmsPage = 39,
    Redirect = 40,
    TierPrice = 41,
    SampleDownload = 42,
    NopMenu = 43
}

public enum PrestashopSourceMode
{
    Webservice = 0,
    ExportModule = 10
}

public enum ProductPriceTaxMode
{
    Auto = 0,
    TaxExcluded = 10,
    TaxIncluded = 20
}

public enum ProductPublishMode
{
    AsInPrestaShop = 0,
    AllUnpublished = 10,
    AllPublished = 20
}

/// <summary>
/// Value 8 is unused, so Manual keeps 9.
/// </summary>
public enum RedirectKind
{
    Product = 1,
    Category = 2,
    CmsPage = 3,
    Manufacturer = 4,
    Supplier = 5,
    Legacy = 6,
    FixedPage = 7,
    Manual = 9
}

public enum SpecificPriceSaleMode
{
    OldPriceAndTierPrices = 0,
    TierPricesOnly = 10,
    OldPriceOnly = 20
}

public enum StagingStatus
{
    Pending = 0,
    Loaded = 10,
    Failed = 20,
    Skipped = 30
}

public enum SupplierMode
{
    Ignore = 0,
    Vendor = 20
}

public enum UnknownCurrencyMode
{
    UsePrimaryRate1 = 0,
    CreateCurrency = 10,
    FailStep = 20
}
