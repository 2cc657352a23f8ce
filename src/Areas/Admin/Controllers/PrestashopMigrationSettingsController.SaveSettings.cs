/*
 * Copies the admin configuration form onto the migration settings for the store scope being
 * edited, saves each value through the nopCommerce setting service, and then reloads the result to
 * warn when migration is enabled without credentials. The form values are assigned to a settings
 * instance loaded for that scope. Along the way, text is trimmed, enum ids are cast and the order
 * date bounds are converted to UTC. Most values are saved through the per-store override
 * mechanism, but five operational values are always written at the all-stores level. No individual
 * save clears the cache, so the cache is cleared once at the end, before the reload that drives
 * the credential warning.
 */
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Controllers;

public partial class PrestashopMigrationSettingsController : BaseAdminController
{
    /// <summary>
    /// Receives the posted form model and returns nothing; it reports back to the administrator
    /// only through a notification. Every assignment below has to run before the save calls,
    /// because each save reads the current value from the settings instance through its property
    /// expression, not from the model.
    /// </summary>
    private async Task SaveSettingsAsync(ConfigurationModel model)
    {
        // In nopCommerce the active scope is 0 when the all-stores configuration is being edited
        // and a store id when one store is chosen. The same number is used for the load, every
        // overridable save and the final reload.
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // The form values overwrite this loaded instance field by field, and the save calls
        // further down read from this same instance.
        var settings = await _migrationSettingsService.LoadAsync(storeScope);

        // Assignments are grouped by migration area and follow the same order as the save calls. A
        // new setting needs both an assignment here and a matching save call, otherwise its value
        // is never written.
        settings.Enabled = model.Enabled;
        // Enum settings arrive as integer ids from dropdowns. A C# cast from int to enum does not
        // check that the number names a defined member, so the id is stored exactly as posted. The
        // same holds for every other Id-to-enum cast in this method.
        settings.SourceMode = (Domain.PrestashopSourceMode)model.SourceModeId;
        // The store URL goes through the service's static normalizer instead of the plain trim
        // used for the other text fields, so the saved text is whatever that helper returns.
        settings.StoreUrl = MigrationSettingsService.NormalizeStoreUrl(model.StoreUrl);
        // A null value from an empty field becomes an empty string, and surrounding whitespace is
        // removed, so a pasted key with a trailing space or newline is stored without it. The
        // other trimmed text fields below follow the same null-to-empty rule.
        settings.WebserviceKey = model.WebserviceKey?.Trim() ?? string.Empty;
        settings.UseKeyInQueryString = model.UseKeyInQueryString;
        settings.ShopId = model.ShopId;
        settings.ShopTimeZoneId = model.ShopTimeZoneId?.Trim() ?? string.Empty;
        settings.AdminFolderName = model.AdminFolderName?.Trim() ?? string.Empty;

        settings.LimitToTargetStore = model.LimitToTargetStore;

        // Ids such as the default tax category are copied as numbers; nothing in this method
        // checks that the referenced record exists.
        settings.ImportTaxRuleGroups = model.ImportTaxRuleGroups;
        settings.DefaultTaxCategoryId = model.DefaultTaxCategoryId;
        settings.ProductPriceTaxMode = (Domain.ProductPriceTaxMode)model.ProductPriceTaxModeId;

        settings.ImportManufacturers = model.ImportManufacturers;
        settings.MatchExistingManufacturersByName = model.MatchExistingManufacturersByName;
        settings.SupplierMode = (Domain.SupplierMode)model.SupplierModeId;

        settings.ImportCategories = model.ImportCategories;
        settings.MatchExistingCategoriesBySlug = model.MatchExistingCategoriesBySlug;
        settings.CategoriesParentCategoryId = model.CategoriesParentCategoryId;
        settings.ImportInactiveCategories = model.ImportInactiveCategories;

        settings.ImportFeatures = model.ImportFeatures;
        settings.ImportAttributes = model.ImportAttributes;
        settings.UseColorSquaresForColorGroups = model.UseColorSquaresForColorGroups;

        // Product options are copied as posted. The only conversions in this group are the enum
        // casts and the trimmed image type name.
        settings.ImportProducts = model.ImportProducts;
        settings.ProductPublishMode = (Domain.ProductPublishMode)model.ProductPublishModeId;
        settings.ImportInactiveProducts = model.ImportInactiveProducts;
        settings.ImportCombinations = model.ImportCombinations;
        settings.MatchExistingProductsBy = (Domain.MatchExistingProductsBy)model.MatchExistingProductsById;
        settings.ImportTags = model.ImportTags;
        settings.ImportAccessoriesAsRelatedProducts = model.ImportAccessoriesAsRelatedProducts;
        settings.ImportPackComponentsAsRelatedProducts = model.ImportPackComponentsAsRelatedProducts;
        settings.ImportCustomizationFields = model.ImportCustomizationFields;
        settings.ImportAttachments = model.ImportAttachments;
        settings.ImportSpecificPrices = model.ImportSpecificPrices;
        settings.SpecificPriceSaleMode = (Domain.SpecificPriceSaleMode)model.SpecificPriceSaleModeId;
        settings.SanitizeHtml = model.SanitizeHtml;
        // Image download parallelism and the size limit are copied without any range check in this
        // method, so zero or negative numbers pass through unchanged.
        settings.DownloadImages = model.DownloadImages;
        settings.ImageSourceMode = (Domain.ImageSourceMode)model.ImageSourceModeId;
        settings.ImageTypeName = model.ImageTypeName?.Trim() ?? string.Empty;
        settings.ImageDownloadParallelism = model.ImageDownloadParallelism;
        settings.SkipImagesLargerThanMb = model.SkipImagesLargerThanMb;
        settings.ImportCombinationImagesAsCombinationPictures = model.ImportCombinationImagesAsCombinationPictures;
        settings.RemoveMissingPictures = model.RemoveMissingPictures;
        // The warehouse id is stored as given, with no lookup here.
        settings.ImportStock = model.ImportStock;
        settings.AllowBackordersForAllowOrders = model.AllowBackordersForAllowOrders;
        settings.DefaultWarehouseId = model.DefaultWarehouseId;
        settings.ImportTranslations = model.ImportTranslations;

        // The overwrite flags are copied independently, and no combination rule is enforced here.
        // For example, UpdateOnlyChanged can be saved true while OverwriteExisting is false.
        settings.OverwriteExisting = model.OverwriteExisting;
        settings.UpdateOnlyChanged = model.UpdateOnlyChanged;
        settings.OverwriteAdminEditableFields = model.OverwriteAdminEditableFields;

        // Customer import flags are copied one to one from the form.
        settings.ImportCustomerGroups = model.ImportCustomerGroups;
        settings.ImportDefaultGroupAsRole = model.ImportDefaultGroupAsRole;
        settings.ImportCustomers = model.ImportCustomers;
        settings.ImportInactiveCustomers = model.ImportInactiveCustomers;
        settings.ImportDeletedCustomers = model.ImportDeletedCustomers;
        settings.ImportGuestCustomersAsGuests = model.ImportGuestCustomersAsGuests;
        // FixedPassword is saved whatever PasswordMode is selected, and it goes through the same
        // trim as the other text fields.
        settings.PasswordMode = (Domain.PasswordMode)model.PasswordModeId;
        settings.FixedPassword = model.FixedPassword?.Trim() ?? string.Empty;
        settings.SendPasswordRecoveryOnlyToCustomersWithOrders = model.SendPasswordRecoveryOnlyToCustomersWithOrders;
        // Role system names are trimmed but not looked up here, so a name that matches no role is
        // saved as typed.
        settings.DefaultCustomerRoleSystemName = model.DefaultCustomerRoleSystemName?.Trim() ?? string.Empty;
        settings.ExtraCustomerRoleSystemName = model.ExtraCustomerRoleSystemName?.Trim() ?? string.Empty;
        settings.AllowInvalidEmails = model.AllowInvalidEmails;
        settings.ImportNewsletterSubscriptions = model.ImportNewsletterSubscriptions;
        settings.ImportAddresses = model.ImportAddresses;

        // The order date bounds are optional. When the form leaves one empty it stays null instead
        // of being converted.
        settings.ImportOrders = model.ImportOrders;
        // The entered date is treated as local time in the administrator's current time zone and
        // stored in UTC. For example, midnight entered in a UTC+2 zone is stored as 22:00 UTC on
        // the previous day.
        settings.OrdersFromDateUtc = model.OrdersFromDate.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(model.OrdersFromDate.Value, await _dateTimeHelper.GetCurrentTimeZoneAsync())
            : null;
        // The time zone is requested again for the upper bound, so both bounds are read in the
        // administrator's current zone. Nothing here checks that the lower bound is earlier than
        // the upper one.
        settings.OrdersToDateUtc = model.OrdersToDate.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(model.OrdersToDate.Value, await _dateTimeHelper.GetCurrentTimeZoneAsync())
            : null;
        settings.ImportUnpaidOrders = model.ImportUnpaidOrders;
        settings.ImportCancelledOrders = model.ImportCancelledOrders;
        // The order number prefix is saved whatever numbering mode is selected.
        settings.OrderNumberMode = (Domain.OrderNumberMode)model.OrderNumberModeId;
        settings.OrderNumberPrefix = model.OrderNumberPrefix?.Trim() ?? string.Empty;
        settings.OrderAmountsInDefaultCurrency = model.OrderAmountsInDefaultCurrency;
        settings.UnknownCurrencyMode = (Domain.UnknownCurrencyMode)model.UnknownCurrencyModeId;
        settings.PaymentMethodFromModule = model.PaymentMethodFromModule;
        settings.CreateShipmentsFromOrderCarriers = model.CreateShipmentsFromOrderCarriers;
        settings.ImportOrderNotes = model.ImportOrderNotes;
        settings.ImportCustomerMessagesAsOrderNotes = model.ImportCustomerMessagesAsOrderNotes;
        settings.ShowCustomerMessagesToCustomer = model.ShowCustomerMessagesToCustomer;
        settings.ImportOrderSlipsAsRefunds = model.ImportOrderSlipsAsRefunds;
        settings.PlaceholderProductsForDeletedProducts = model.PlaceholderProductsForDeletedProducts;
        settings.AdjustStockOnOrderImport = model.AdjustStockOnOrderImport;

        // Cart rule options are copied directly from the form.
        settings.ImportCartRules = model.ImportCartRules;
        settings.ImportCustomerSpecificCartRules = model.ImportCustomerSpecificCartRules;
        settings.RecordDiscountUsage = model.RecordDiscountUsage;

        // The topic template id is copied as a number, without checking that the template exists.
        settings.ImportCmsPages = model.ImportCmsPages;
        settings.ImportInactiveCmsPages = model.ImportInactiveCmsPages;
        settings.TopicTemplateId = model.TopicTemplateId;

        settings.ImportRedirects = model.ImportRedirects;
        settings.RedirectsEnabled = model.RedirectsEnabled;
        // The redirect status code is stored as an integer from the form; this method does not
        // check that it is a redirect status.
        settings.RedirectStatusCode = model.RedirectStatusCode;
        settings.RedirectPreserveQueryString = model.RedirectPreserveQueryString;
        settings.RedirectLegacyUrls = model.RedirectLegacyUrls;
        settings.MaterializeEntityRedirects = model.MaterializeEntityRedirects;

        // Paging, timeout, error threshold and log mode are overridable per store in the saves
        // below.
        settings.PageSize = model.PageSize;
        settings.RequestTimeoutSeconds = model.RequestTimeoutSeconds;
        settings.FailOnErrorThresholdPercent = model.FailOnErrorThresholdPercent;
        settings.LogMode = (Domain.MigrationLogMode)model.LogModeId;
        // These last five values are saved only at the all-stores level further down, and no
        // override flag is passed for them.
        settings.StaleAfterMinutes = model.StaleAfterMinutes;
        settings.AutoResumeAfterRestart = model.AutoResumeAfterRestart;
        settings.StagingRetentionDays = model.StagingRetentionDays;
        settings.PasswordRecoveryBatchSize = model.PasswordRecoveryBatchSize;
        settings.LogRetentionDays = model.LogRetentionDays;

        // Each overridable save follows nopCommerce's rule. When the override flag is set or the
        // scope is 0, the value is written for that scope. In a store scope with the flag cleared,
        // the store-specific entry is deleted so the all-stores value applies. The false argument
        // skips the cache reset on each call.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Enabled, model.Enabled_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SourceMode, model.SourceModeId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.StoreUrl, model.StoreUrl_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.WebserviceKey, model.WebserviceKey_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UseKeyInQueryString, model.UseKeyInQueryString_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ShopId, model.ShopId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ShopTimeZoneId, model.ShopTimeZoneId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AdminFolderName, model.AdminFolderName_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.LimitToTargetStore, model.LimitToTargetStore_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportTaxRuleGroups, model.ImportTaxRuleGroups_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DefaultTaxCategoryId, model.DefaultTaxCategoryId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ProductPriceTaxMode, model.ProductPriceTaxModeId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportManufacturers, model.ImportManufacturers_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.MatchExistingManufacturersByName, model.MatchExistingManufacturersByName_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SupplierMode, model.SupplierModeId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportCategories, model.ImportCategories_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.MatchExistingCategoriesBySlug, model.MatchExistingCategoriesBySlug_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CategoriesParentCategoryId, model.CategoriesParentCategoryId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportInactiveCategories, model.ImportInactiveCategories_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportFeatures, model.ImportFeatures_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportAttributes, model.ImportAttributes_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UseColorSquaresForColorGroups, model.UseColorSquaresForColorGroups_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportProducts, model.ImportProducts_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ProductPublishMode, model.ProductPublishModeId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportInactiveProducts, model.ImportInactiveProducts_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportCombinations, model.ImportCombinations_OverrideForStore, storeScope, false);
        // Override flag names match the property names, except that enum properties use the
        // model's Id-suffixed flag. For example, MatchExistingProductsBy pairs with
        // MatchExistingProductsById_OverrideForStore.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.MatchExistingProductsBy, model.MatchExistingProductsById_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportTags, model.ImportTags_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportAccessoriesAsRelatedProducts, model.ImportAccessoriesAsRelatedProducts_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportPackComponentsAsRelatedProducts, model.ImportPackComponentsAsRelatedProducts_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportCustomizationFields, model.ImportCustomizationFields_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportAttachments, model.ImportAttachments_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportSpecificPrices, model.ImportSpecificPrices_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SpecificPriceSaleMode, model.SpecificPriceSaleModeId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SanitizeHtml, model.SanitizeHtml_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DownloadImages, model.DownloadImages_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImageSourceMode, model.ImageSourceModeId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImageTypeName, model.ImageTypeName_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImageDownloadParallelism, model.ImageDownloadParallelism_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SkipImagesLargerThanMb, model.SkipImagesLargerThanMb_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportCombinationImagesAsCombinationPictures, model.ImportCombinationImagesAsCombinationPictures_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RemoveMissingPictures, model.RemoveMissingPictures_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportStock, model.ImportStock_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AllowBackordersForAllowOrders, model.AllowBackordersForAllowOrders_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DefaultWarehouseId, model.DefaultWarehouseId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportTranslations, model.ImportTranslations_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.OverwriteExisting, model.OverwriteExisting_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UpdateOnlyChanged, model.UpdateOnlyChanged_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.OverwriteAdminEditableFields, model.OverwriteAdminEditableFields_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportCustomerGroups, model.ImportCustomerGroups_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportDefaultGroupAsRole, model.ImportDefaultGroupAsRole_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportCustomers, model.ImportCustomers_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportInactiveCustomers, model.ImportInactiveCustomers_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportDeletedCustomers, model.ImportDeletedCustomers_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportGuestCustomersAsGuests, model.ImportGuestCustomersAsGuests_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PasswordMode, model.PasswordModeId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.FixedPassword, model.FixedPassword_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SendPasswordRecoveryOnlyToCustomersWithOrders, model.SendPasswordRecoveryOnlyToCustomersWithOrders_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DefaultCustomerRoleSystemName, model.DefaultCustomerRoleSystemName_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ExtraCustomerRoleSystemName, model.ExtraCustomerRoleSystemName_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AllowInvalidEmails, model.AllowInvalidEmails_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportNewsletterSubscriptions, model.ImportNewsletterSubscriptions_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportAddresses, model.ImportAddresses_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportOrders, model.ImportOrders_OverrideForStore, storeScope, false);
        // The UTC date properties pair with the model's flags named after the local date fields,
        // OrdersFromDate_OverrideForStore and OrdersToDate_OverrideForStore, because the model
        // fields carry no Utc suffix.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.OrdersFromDateUtc, model.OrdersFromDate_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.OrdersToDateUtc, model.OrdersToDate_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportUnpaidOrders, model.ImportUnpaidOrders_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportCancelledOrders, model.ImportCancelledOrders_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.OrderNumberMode, model.OrderNumberModeId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.OrderNumberPrefix, model.OrderNumberPrefix_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.OrderAmountsInDefaultCurrency, model.OrderAmountsInDefaultCurrency_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UnknownCurrencyMode, model.UnknownCurrencyModeId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PaymentMethodFromModule, model.PaymentMethodFromModule_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CreateShipmentsFromOrderCarriers, model.CreateShipmentsFromOrderCarriers_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportOrderNotes, model.ImportOrderNotes_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportCustomerMessagesAsOrderNotes, model.ImportCustomerMessagesAsOrderNotes_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ShowCustomerMessagesToCustomer, model.ShowCustomerMessagesToCustomer_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportOrderSlipsAsRefunds, model.ImportOrderSlipsAsRefunds_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PlaceholderProductsForDeletedProducts, model.PlaceholderProductsForDeletedProducts_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AdjustStockOnOrderImport, model.AdjustStockOnOrderImport_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportCartRules, model.ImportCartRules_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportCustomerSpecificCartRules, model.ImportCustomerSpecificCartRules_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RecordDiscountUsage, model.RecordDiscountUsage_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportCmsPages, model.ImportCmsPages_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportInactiveCmsPages, model.ImportInactiveCmsPages_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.TopicTemplateId, model.TopicTemplateId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ImportRedirects, model.ImportRedirects_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RedirectsEnabled, model.RedirectsEnabled_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RedirectStatusCode, model.RedirectStatusCode_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RedirectPreserveQueryString, model.RedirectPreserveQueryString_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RedirectLegacyUrls, model.RedirectLegacyUrls_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.MaterializeEntityRedirects, model.MaterializeEntityRedirects_OverrideForStore, storeScope, false);
        // These four runtime values take part in per-store overrides in the same way as the import
        // options, unlike the group saved right after.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PageSize, model.PageSize_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RequestTimeoutSeconds, model.RequestTimeoutSeconds_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.FailOnErrorThresholdPercent, model.FailOnErrorThresholdPercent_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.LogMode, model.LogModeId_OverrideForStore, storeScope, false);

        // These five settings are always written with storeId 0, the all-stores value, whatever
        // scope is being edited. Editing a single store therefore still changes them for every
        // store. Any store-specific copy of them is neither written nor removed here.
        await _settingService.SaveSettingAsync(settings, x => x.StaleAfterMinutes, storeId: 0, clearCache: false);
        await _settingService.SaveSettingAsync(settings, x => x.AutoResumeAfterRestart, storeId: 0, clearCache: false);
        await _settingService.SaveSettingAsync(settings, x => x.StagingRetentionDays, storeId: 0, clearCache: false);
        await _settingService.SaveSettingAsync(settings, x => x.PasswordRecoveryBatchSize, storeId: 0, clearCache: false);
        await _settingService.SaveSettingAsync(settings, x => x.LogRetentionDays, storeId: 0, clearCache: false);

        // Every save above passed clearCache as false, so this single clear after the last write
        // is what makes the new values visible. It must run before the reload below, or that load
        // could return cached values from before the save.
        await ClearSettingsCacheAsync();

        // Reloading, instead of reusing the instance, yields the effective values after override
        // handling. Example: in store scope 3 with Enabled ticked but its override flag cleared,
        // the store's Enabled entry is deleted. The effective value then falls back to the
        // all-stores setting, and if that is false no warning is shown.
        settings = await _migrationSettingsService.LoadAsync(storeScope);
        // The warning is advisory: the settings are already saved, and nothing is rolled back when
        // credentials are missing. What counts as having credentials is decided by the service's
        // static check.
        if (settings.Enabled && !MigrationSettingsService.HasCredentials(settings))
        {
            // The true argument keeps the notification for the next request, so it survives a
            // redirect back to the configuration page.
            _notificationService.WarningNotification(
                await _localizationService.GetResourceAsync(LocalizationResourceKeys.WarningCredentialsMissing),
                true);
        }
    }
}
