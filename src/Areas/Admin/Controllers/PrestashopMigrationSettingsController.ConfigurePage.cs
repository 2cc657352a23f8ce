/*
 * Builds the admin configuration page of the migration plugin by loading its settings for the
 * store scope the admin has picked, copying them into a ConfigurationModel and rendering the
 * plugin's Configure view. When a single store is in scope, six values are read from the
 * all-stores settings instead. The code then asks the setting service, one key at a time, whether
 * each value is stored for that store. After the option lists are prepared, per-admin collapse
 * state for the page's blocks is read from generic attributes on the current customer. The filled
 * model is then passed to the view.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Controllers
{
    public partial class PrestashopMigrationSettingsController : BaseAdminController
    {
        /// <summary>
        /// GET action for the configuration page. It only reads state and never saves settings, so
        /// it can be called repeatedly without side effects on the migration settings.
        /// </summary>
        public async Task<IActionResult> Configure()
        {
            // Awaited first, before any settings or model work, so it runs on every visit to the
            // page, ahead of anything else this action does.
            await InstallLocaleResources.UpdateAsync();

            // The store scope is whatever the admin selected in the admin store switcher. In
            // nopCommerce this is 0 when "all stores" is selected, and that 0 is what the later
            // `storeId > 0` checks rely on.
            var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            // Settings for the selected scope. For a store id above 0 these are the values the
            // setting service resolves for that store, which may come from the store's own rows or
            // from the shared values.
            var settings = await _migrationSettingsService.LoadAsync(storeId);

            // A second load is only made when a specific store is selected. For storeId = 3,
            // settings comes from LoadAsync(3) and globalSettings from LoadAsync(0). For storeId =
            // 0 both names refer to the same object, so the shared values are not loaded twice.
            var globalSettings = storeId > 0
                ? await _migrationSettingsService.LoadAsync(0)
                : settings;

            // Fetched once here because the block-visibility attributes further down are stored
            // per admin customer and all read against this same customer.
            var currentCustomer = await _workContext.GetCurrentCustomerAsync();

            // Enum settings are cast to int so the model carries numeric ids for the matching
            // dropdowns. OrdersFromDateUtc and OrdersToDateUtc are stored in UTC and converted to
            // the current user's time zone for display, and they stay null when unset.
            // StaleAfterMinutes, AutoResumeAfterRestart, StagingRetentionDays,
            // PasswordRecoveryBatchSize, LogRetentionDays and showDebugInfo are taken from
            // globalSettings, so with store 3 selected they still show the all-stores values.
            // IsConfigured is derived from the loaded settings through HasCredentials. Connection
            // comes from the controller field, not from stored settings.
            var model = new ConfigurationModel
            {
                ActiveStoreScopeConfiguration = storeId,
                Enabled = settings.Enabled,
                SourceModeId = (int)settings.SourceMode,
                StoreUrl = settings.StoreUrl,
                WebserviceKey = settings.WebserviceKey,
                UseKeyInQueryString = settings.UseKeyInQueryString,
                ShopId = settings.ShopId,
                ShopTimeZoneId = settings.ShopTimeZoneId,
                AdminFolderName = settings.AdminFolderName,
                LimitToTargetStore = settings.LimitToTargetStore,
                ImportTaxRuleGroups = settings.ImportTaxRuleGroups,
                DefaultTaxCategoryId = settings.DefaultTaxCategoryId,
                ProductPriceTaxModeId = (int)settings.ProductPriceTaxMode,
                ImportManufacturers = settings.ImportManufacturers,
                MatchExistingManufacturersByName = settings.MatchExistingManufacturersByName,
                SupplierModeId = (int)settings.SupplierMode,
                ImportCategories = settings.ImportCategories,
                MatchExistingCategoriesBySlug = settings.MatchExistingCategoriesBySlug,
                CategoriesParentCategoryId = settings.CategoriesParentCategoryId,
                ImportInactiveCategories = settings.ImportInactiveCategories,
                ImportFeatures = settings.ImportFeatures,
                ImportAttributes = settings.ImportAttributes,
                UseColorSquaresForColorGroups = settings.UseColorSquaresForColorGroups,
                ImportProducts = settings.ImportProducts,
                ProductPublishModeId = (int)settings.ProductPublishMode,
                ImportInactiveProducts = settings.ImportInactiveProducts,
                ImportCombinations = settings.ImportCombinations,
                MatchExistingProductsById = (int)settings.MatchExistingProductsBy,
                ImportTags = settings.ImportTags,
                ImportAccessoriesAsRelatedProducts = settings.ImportAccessoriesAsRelatedProducts,
                ImportPackComponentsAsRelatedProducts = settings.ImportPackComponentsAsRelatedProducts,
                ImportCustomizationFields = settings.ImportCustomizationFields,
                ImportAttachments = settings.ImportAttachments,
                ImportSpecificPrices = settings.ImportSpecificPrices,
                SpecificPriceSaleModeId = (int)settings.SpecificPriceSaleMode,
                SanitizeHtml = settings.SanitizeHtml,
                DownloadImages = settings.DownloadImages,
                ImageSourceModeId = (int)settings.ImageSourceMode,
                ImageTypeName = settings.ImageTypeName,
                ImageDownloadParallelism = settings.ImageDownloadParallelism,
                SkipImagesLargerThanMb = settings.SkipImagesLargerThanMb,
                ImportCombinationImagesAsCombinationPictures = settings.ImportCombinationImagesAsCombinationPictures,
                RemoveMissingPictures = settings.RemoveMissingPictures,
                ImportStock = settings.ImportStock,
                AllowBackordersForAllowOrders = settings.AllowBackordersForAllowOrders,
                DefaultWarehouseId = settings.DefaultWarehouseId,
                ImportTranslations = settings.ImportTranslations,
                OverwriteExisting = settings.OverwriteExisting,
                UpdateOnlyChanged = settings.UpdateOnlyChanged,
                OverwriteAdminEditableFields = settings.OverwriteAdminEditableFields,
                ImportCustomerGroups = settings.ImportCustomerGroups,
                ImportDefaultGroupAsRole = settings.ImportDefaultGroupAsRole,
                ImportCustomers = settings.ImportCustomers,
                ImportInactiveCustomers = settings.ImportInactiveCustomers,
                ImportDeletedCustomers = settings.ImportDeletedCustomers,
                ImportGuestCustomersAsGuests = settings.ImportGuestCustomersAsGuests,
                PasswordModeId = (int)settings.PasswordMode,
                FixedPassword = settings.FixedPassword,
                SendPasswordRecoveryOnlyToCustomersWithOrders = settings.SendPasswordRecoveryOnlyToCustomersWithOrders,
                DefaultCustomerRoleSystemName = settings.DefaultCustomerRoleSystemName,
                ExtraCustomerRoleSystemName = settings.ExtraCustomerRoleSystemName,
                AllowInvalidEmails = settings.AllowInvalidEmails,
                ImportNewsletterSubscriptions = settings.ImportNewsletterSubscriptions,
                ImportAddresses = settings.ImportAddresses,
                ImportOrders = settings.ImportOrders,
                OrdersFromDate = settings.OrdersFromDateUtc.HasValue
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.OrdersFromDateUtc.Value, DateTimeKind.Utc)
                    : (DateTime?)null,
                OrdersToDate = settings.OrdersToDateUtc.HasValue
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.OrdersToDateUtc.Value, DateTimeKind.Utc)
                    : (DateTime?)null,
                ImportUnpaidOrders = settings.ImportUnpaidOrders,
                ImportCancelledOrders = settings.ImportCancelledOrders,
                OrderNumberModeId = (int)settings.OrderNumberMode,
                OrderNumberPrefix = settings.OrderNumberPrefix,
                OrderAmountsInDefaultCurrency = settings.OrderAmountsInDefaultCurrency,
                UnknownCurrencyModeId = (int)settings.UnknownCurrencyMode,
                PaymentMethodFromModule = settings.PaymentMethodFromModule,
                CreateShipmentsFromOrderCarriers = settings.CreateShipmentsFromOrderCarriers,
                ImportOrderNotes = settings.ImportOrderNotes,
                ImportCustomerMessagesAsOrderNotes = settings.ImportCustomerMessagesAsOrderNotes,
                ShowCustomerMessagesToCustomer = settings.ShowCustomerMessagesToCustomer,
                ImportOrderSlipsAsRefunds = settings.ImportOrderSlipsAsRefunds,
                PlaceholderProductsForDeletedProducts = settings.PlaceholderProductsForDeletedProducts,
                AdjustStockOnOrderImport = settings.AdjustStockOnOrderImport,
                ImportCartRules = settings.ImportCartRules,
                ImportCustomerSpecificCartRules = settings.ImportCustomerSpecificCartRules,
                RecordDiscountUsage = settings.RecordDiscountUsage,
                ImportCmsPages = settings.ImportCmsPages,
                ImportInactiveCmsPages = settings.ImportInactiveCmsPages,
                TopicTemplateId = settings.TopicTemplateId,
                ImportRedirects = settings.ImportRedirects,
                RedirectsEnabled = settings.RedirectsEnabled,
                RedirectStatusCode = settings.RedirectStatusCode,
                RedirectPreserveQueryString = settings.RedirectPreserveQueryString,
                RedirectLegacyUrls = settings.RedirectLegacyUrls,
                MaterializeEntityRedirects = settings.MaterializeEntityRedirects,
                PageSize = settings.PageSize,
                RequestTimeoutSeconds = settings.RequestTimeoutSeconds,
                FailOnErrorThresholdPercent = settings.FailOnErrorThresholdPercent,
                LogModeId = (int)settings.LogMode,
                StaleAfterMinutes = globalSettings.StaleAfterMinutes,
                AutoResumeAfterRestart = globalSettings.AutoResumeAfterRestart,
                StagingRetentionDays = globalSettings.StagingRetentionDays,
                PasswordRecoveryBatchSize = globalSettings.PasswordRecoveryBatchSize,
                LogRetentionDays = globalSettings.LogRetentionDays,
                showDebugInfo = globalSettings.showDebugInfo,
                IsConfigured = MigrationSettingsService.HasCredentials(settings),
                Connection = _checkedConnection
            };

            // Override flags only make sense when a single store is selected. For the all-stores
            // scope, every *_OverrideForStore property keeps its default of false. The six values
            // taken from globalSettings, IsConfigured and Connection get no flag at all, so they
            // cannot be shown as store-specific.
            if (storeId > 0)
            {
                // SettingExistsAsync builds the setting key from the settings type and the
                // selected property. It reports whether a row with that key exists for this store
                // id, whatever its value. A store row holding the same value as the shared one
                // still counts as an override.
                model.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Enabled, storeId);
                model.SourceModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SourceMode, storeId);
                model.StoreUrl_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.StoreUrl, storeId);
                // The key's flag is read the same way as the rest. Whether it is overridden tells
                // the page whether the store keeps its own key or inherits the shared one.
                model.WebserviceKey_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.WebserviceKey, storeId);
                model.UseKeyInQueryString_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UseKeyInQueryString, storeId);
                model.ShopId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ShopId, storeId);
                model.ShopTimeZoneId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ShopTimeZoneId, storeId);
                model.AdminFolderName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AdminFolderName, storeId);
                model.LimitToTargetStore_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LimitToTargetStore, storeId);
                model.ImportTaxRuleGroups_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportTaxRuleGroups, storeId);
                model.DefaultTaxCategoryId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultTaxCategoryId, storeId);
                // The lambda names the settings property ProductPriceTaxMode, not the model's
                // ProductPriceTaxModeId. The key comes from the settings property, so naming the
                // model's Id-suffixed name here would look up a key that does not match. The same
                // pairing holds for each ...ModeId flag in this block.
                model.ProductPriceTaxModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductPriceTaxMode, storeId);
                model.ImportManufacturers_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportManufacturers, storeId);
                model.MatchExistingManufacturersByName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MatchExistingManufacturersByName, storeId);
                model.SupplierModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SupplierMode, storeId);
                model.ImportCategories_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCategories, storeId);
                model.MatchExistingCategoriesBySlug_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MatchExistingCategoriesBySlug, storeId);
                model.CategoriesParentCategoryId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CategoriesParentCategoryId, storeId);
                model.ImportInactiveCategories_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportInactiveCategories, storeId);
                model.ImportFeatures_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportFeatures, storeId);
                model.ImportAttributes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportAttributes, storeId);
                model.UseColorSquaresForColorGroups_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UseColorSquaresForColorGroups, storeId);
                model.ImportProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportProducts, storeId);
                model.ProductPublishModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductPublishMode, storeId);
                model.ImportInactiveProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportInactiveProducts, storeId);
                model.ImportCombinations_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCombinations, storeId);
                // Another case where the model and settings names differ. The model's
                // MatchExistingProductsById flag checks the settings property
                // MatchExistingProductsBy, which is the same property whose enum value is cast to
                // int for the model above.
                model.MatchExistingProductsById_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MatchExistingProductsBy, storeId);
                model.ImportTags_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportTags, storeId);
                model.ImportAccessoriesAsRelatedProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportAccessoriesAsRelatedProducts, storeId);
                model.ImportPackComponentsAsRelatedProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportPackComponentsAsRelatedProducts, storeId);
                model.ImportCustomizationFields_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCustomizationFields, storeId);
                model.ImportAttachments_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportAttachments, storeId);
                model.ImportSpecificPrices_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportSpecificPrices, storeId);
                model.SpecificPriceSaleModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SpecificPriceSaleMode, storeId);
                model.SanitizeHtml_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SanitizeHtml, storeId);
                model.DownloadImages_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DownloadImages, storeId);
                model.ImageSourceModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImageSourceMode, storeId);
                model.ImageTypeName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImageTypeName, storeId);
                // Numeric settings such as parallelism and the size limit get flags the same way.
                // The flag says whether the store has its own row and says nothing about whether
                // the value is in a valid range.
                model.ImageDownloadParallelism_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImageDownloadParallelism, storeId);
                model.SkipImagesLargerThanMb_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SkipImagesLargerThanMb, storeId);
                model.ImportCombinationImagesAsCombinationPictures_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCombinationImagesAsCombinationPictures, storeId);
                model.RemoveMissingPictures_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RemoveMissingPictures, storeId);
                model.ImportStock_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportStock, storeId);
                model.AllowBackordersForAllowOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AllowBackordersForAllowOrders, storeId);
                model.DefaultWarehouseId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultWarehouseId, storeId);
                model.ImportTranslations_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportTranslations, storeId);
                model.OverwriteExisting_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OverwriteExisting, storeId);
                model.UpdateOnlyChanged_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UpdateOnlyChanged, storeId);
                model.OverwriteAdminEditableFields_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OverwriteAdminEditableFields, storeId);
                model.ImportCustomerGroups_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCustomerGroups, storeId);
                model.ImportDefaultGroupAsRole_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportDefaultGroupAsRole, storeId);
                model.ImportCustomers_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCustomers, storeId);
                model.ImportInactiveCustomers_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportInactiveCustomers, storeId);
                model.ImportDeletedCustomers_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportDeletedCustomers, storeId);
                model.ImportGuestCustomersAsGuests_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportGuestCustomersAsGuests, storeId);
                model.PasswordModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PasswordMode, storeId);
                // The fixed password's flag is read like any other. This line reads only whether a
                // store-level row exists, and the value itself was already copied into the model
                // above.
                model.FixedPassword_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.FixedPassword, storeId);
                model.SendPasswordRecoveryOnlyToCustomersWithOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SendPasswordRecoveryOnlyToCustomersWithOrders, storeId);
                model.DefaultCustomerRoleSystemName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultCustomerRoleSystemName, storeId);
                model.ExtraCustomerRoleSystemName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExtraCustomerRoleSystemName, storeId);
                model.AllowInvalidEmails_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AllowInvalidEmails, storeId);
                model.ImportNewsletterSubscriptions_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportNewsletterSubscriptions, storeId);
                model.ImportAddresses_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportAddresses, storeId);
                model.ImportOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportOrders, storeId);
                // The date flags check the UTC settings properties OrdersFromDateUtc and
                // OrdersToDateUtc. The model fields have no Utc suffix because they hold the
                // converted, user-local times.
                model.OrdersFromDate_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrdersFromDateUtc, storeId);
                // An override row can exist even when its stored date is empty. In that case the
                // flag is true while the model's OrdersToDate is null, since the flag does not
                // depend on the value.
                model.OrdersToDate_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrdersToDateUtc, storeId);
                model.ImportUnpaidOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportUnpaidOrders, storeId);
                model.ImportCancelledOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCancelledOrders, storeId);
                model.OrderNumberModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrderNumberMode, storeId);
                model.OrderNumberPrefix_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrderNumberPrefix, storeId);
                model.OrderAmountsInDefaultCurrency_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrderAmountsInDefaultCurrency, storeId);
                model.UnknownCurrencyModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UnknownCurrencyMode, storeId);
                model.PaymentMethodFromModule_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PaymentMethodFromModule, storeId);
                model.CreateShipmentsFromOrderCarriers_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CreateShipmentsFromOrderCarriers, storeId);
                model.ImportOrderNotes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportOrderNotes, storeId);
                model.ImportCustomerMessagesAsOrderNotes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCustomerMessagesAsOrderNotes, storeId);
                model.ShowCustomerMessagesToCustomer_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ShowCustomerMessagesToCustomer, storeId);
                model.ImportOrderSlipsAsRefunds_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportOrderSlipsAsRefunds, storeId);
                model.PlaceholderProductsForDeletedProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PlaceholderProductsForDeletedProducts, storeId);
                model.AdjustStockOnOrderImport_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AdjustStockOnOrderImport, storeId);
                model.ImportCartRules_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCartRules, storeId);
                model.ImportCustomerSpecificCartRules_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCustomerSpecificCartRules, storeId);
                model.RecordDiscountUsage_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RecordDiscountUsage, storeId);
                model.ImportCmsPages_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCmsPages, storeId);
                model.ImportInactiveCmsPages_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportInactiveCmsPages, storeId);
                model.TopicTemplateId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.TopicTemplateId, storeId);
                model.ImportRedirects_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportRedirects, storeId);
                model.RedirectsEnabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RedirectsEnabled, storeId);
                // The redirect status code is a plain setting value copied as stored. No range
                // check happens here, and the flag only says whether this store has its own entry.
                model.RedirectStatusCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RedirectStatusCode, storeId);
                model.RedirectPreserveQueryString_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RedirectPreserveQueryString, storeId);
                model.RedirectLegacyUrls_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RedirectLegacyUrls, storeId);
                model.MaterializeEntityRedirects_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MaterializeEntityRedirects, storeId);
                model.PageSize_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PageSize, storeId);
                model.RequestTimeoutSeconds_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RequestTimeoutSeconds, storeId);
                model.FailOnErrorThresholdPercent_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.FailOnErrorThresholdPercent, storeId);
                // This is the last per-store flag. The six job-level values that follow LogModeId
                // in the initializer are read from globalSettings and deliberately get no flag,
                // keeping them at the all-stores scope.
                model.LogModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LogMode, storeId);
            }

            // Runs after the model has its values and flags, and gets the same storeId, so any
            // scope-dependent lists are built for the scope being edited.
            await PrepareListsAsync(model, storeId);

            // migration settings block state
            model.HideConnectionBlock = await _genericAttributeService.GetAttributeAsync<bool>(currentCustomer, PrestashopMigrationDefaults.HideConnectionBlock);
            // Each Hide*Block value is a per-customer generic attribute keyed by a constant in
            // PrestashopMigrationDefaults. GetAttributeAsync<bool> returns false when the
            // attribute has never been stored, so a first-time admin sees each block expanded.
            model.HideCatalogBlock = await _genericAttributeService.GetAttributeAsync<bool>(currentCustomer, PrestashopMigrationDefaults.HideCatalogBlock);
            // Read separately for each block so that collapsing one section of the page does not
            // affect the others. The state belongs to the current admin and is not shared across
            // stores.
            model.HideCustomersBlock = await _genericAttributeService.GetAttributeAsync<bool>(currentCustomer, PrestashopMigrationDefaults.HideCustomersBlock);
            model.HideOrdersBlock = await _genericAttributeService.GetAttributeAsync<bool>(currentCustomer, PrestashopMigrationDefaults.HideOrdersBlock);
            model.HideContentBlock = await _genericAttributeService.GetAttributeAsync<bool>(currentCustomer, PrestashopMigrationDefaults.HideContentBlock);
            // The job block's state follows the same per-customer rule. It is unaffected by the
            // store scope, so switching stores keeps the same blocks collapsed.
            model.HideJobBlock = await _genericAttributeService.GetAttributeAsync<bool>(currentCustomer, PrestashopMigrationDefaults.HideJobBlock);
            // The debug block's collapse state is stored separately from showDebugInfo above.
            // showDebugInfo is a setting from the all-stores scope, while this value is a
            // preference of the current admin.
            model.HideDebugBlock = await _genericAttributeService.GetAttributeAsync<bool>(currentCustomer, PrestashopMigrationDefaults.HideDebugBlock);

            // An explicit virtual path is used because the view lives in the plugin's folder. That
            // folder is outside the locations MVC searches by controller and action name, so
            // returning View(model) without the path would not find it.
            return View("~/Plugins/Misc.PrestashopMigrationToolkit/Areas/Admin/Views/Configure.cshtml", model);
        }
    }
}
