/*
 * Manages the install, update and uninstall lifecycle of a nopCommerce misc plugin whose settings
 * describe importing PrestaShop data. Install and update both first ensure the package tables
 * through SchemaRepair. They then register the recurring watchdog task and the locale resources,
 * and only then hand over to the BasePlugin implementation. Install writes a full settings object
 * with defaults, while update loads the stored one and only moves its Version forward. Uninstall
 * reverses the work by removing generic attributes, settings, the scheduled task found by its
 * Type, and locale resources, and then runs the base uninstall.
 */
using System;
using System.Threading.Tasks;
using FluentMigrator.Runner;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Data;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Logger;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Caching;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Media;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Menu;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit;

/// <summary>
/// Implementing IMiscPlugin places it among nopCommerce's misc plugins; its admin configuration
/// link comes from GetConfigurationPageUrl.
/// </summary>
public class PrestashopMigrationPlugin : BasePlugin, IMiscPlugin
{
    #region Fields

    /// <summary>
    /// Services supplied by the constructor. The URL helper builds the configuration link, and the
    /// repository and services are used only by the lifecycle methods below.
    /// </summary>
    protected readonly INopUrlHelper _nopUrlHelper;
    protected readonly IRepository<GenericAttribute> _genericAttributeRepository;
    protected readonly IScheduleTaskService _scheduleTaskService;
    protected readonly ISettingService _settingService;

    #endregion

    #region Ctor

    /// <summary>
    /// Receives its services through dependency injection and keeps them in readonly fields for the
    /// lifetime of the instance.
    /// </summary>
    public PrestashopMigrationPlugin(
        INopUrlHelper nopUrlHelper,
        IRepository<GenericAttribute> genericAttributeRepository,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService)
    {
        _nopUrlHelper = nopUrlHelper;
        _genericAttributeRepository = genericAttributeRepository;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
    }

    #endregion

    #region Utilities

    /// <summary>Registers the recurring watchdog/scheduler task if it does not exist yet.</summary>
    protected async Task InstallScheduleTasksAsync()
    {
        // WatchdogTask is deconstructed as a (name, type, seconds) tuple, and seconds becomes the
        // task's run interval.
        var (name, type, seconds) = PrestashopMigrationDefaults.WatchdogTask;

        // Looking the task up by Type makes the method idempotent. InstallAsync and UpdateAsync
        // both call it, and a second call finds the existing row and returns without inserting a
        // duplicate or overwriting an admin's changes to its interval or Enabled flag.
        var task = await _scheduleTaskService.GetTaskByTypeAsync(type);
        if (task is not null)
            return;

        // StopOnError = false keeps the task enabled after a failed run, so one error does not
        // halt the recurring watchdog. LastEnabledUtc is stamped with the current time because the
        // task is created already enabled.
        await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
        {
            Enabled = true,
            LastEnabledUtc = DateTime.UtcNow,
            Seconds = seconds,
            Name = name,
            Type = type,
            StopOnError = false,
        });
    }

    #endregion

    #region Methods

    public override string GetConfigurationPageUrl()
    {
        // Turns the named route from PrestashopMigrationDefaults into the URL that the admin
        // plugin list links to.
        return _nopUrlHelper.RouteUrl(PrestashopMigrationDefaults.ConfigurationRouteName);
    }

    /// <summary>
    /// The order matters. The tables exist before anything could read them, settings and the task
    /// are stored next, and base.InstallAsync runs last, after all plugin data is in place.
    /// </summary>
    public override async Task InstallAsync()
    {
        // Create the package tables first.
        await SchemaRepair.EnsureSchemaAsync();

        // Stores every setting with an explicit default. Enabled starts false and the connection
        // fields start empty, so the store URL and key must be filled in on the configuration
        // page. Version = 100 is the value UpdateAsync compares against.
        await _settingService.SaveSettingAsync(new PrestashopMigrationSettings
        {
            // -- Connection --
            Enabled = false,
            SourceMode = Domain.PrestashopSourceMode.Webservice,
            StoreUrl = string.Empty,
            WebserviceKey = string.Empty,

            // -- Connection > Advanced --
            ExportModuleKey = string.Empty,
            UseKeyInQueryString = false,
            ShopId = 0,
            ShopTimeZoneId = string.Empty,
            AdminFolderName = string.Empty,
            LimitToTargetStore = false,

            // -- Data categories: Taxes --
            ImportTaxRuleGroups = true,
            DefaultTaxCategoryId = 0,
            ProductPriceTaxMode = Domain.ProductPriceTaxMode.Auto,

            // -- Data categories: Brands & Suppliers --
            ImportManufacturers = true,
            MatchExistingManufacturersByName = true,
            SupplierMode = Domain.SupplierMode.Vendor,

            // -- Data categories: Categories --
            ImportCategories = true,
            MatchExistingCategoriesBySlug = true,
            CategoriesParentCategoryId = 0,
            ImportInactiveCategories = true,

            // -- Data categories: Features & Attributes --
            ImportFeatures = true,
            ImportAttributes = true,
            UseColorSquaresForColorGroups = true,

            // -- Data categories: Products --
            ImportProducts = true,
            ProductPublishMode = Domain.ProductPublishMode.AsInPrestaShop,
            ImportInactiveProducts = true,
            ImportCombinations = true,
            MatchExistingProductsBy = Domain.MatchExistingProductsBy.None,
            ImportTags = true,
            ImportAccessoriesAsRelatedProducts = true,
            ImportPackComponentsAsRelatedProducts = true,

            // -- Data categories: Product features --
            ImportCustomizationFields = true,
            ImportAttachments = true,
            ImportSpecificPrices = true,
            SpecificPriceSaleMode = Domain.SpecificPriceSaleMode.OldPriceAndTierPrices,
            SanitizeHtml = true,

            // -- Data categories: Product images --
            DownloadImages = true,
            ImageSourceMode = Domain.ImageSourceMode.Webservice,
            ImageTypeName = string.Empty,
            ImageDownloadParallelism = 4,
            SkipImagesLargerThanMb = 20,
            ImportCombinationImagesAsCombinationPictures = true,
            RemoveMissingPictures = false,

            // -- Data categories: Product stock & warehouse --
            ImportStock = true,
            AllowBackordersForAllowOrders = true,
            DefaultWarehouseId = 0,

            // -- Data categories: Translations --
            ImportTranslations = true,
            OverwriteExisting = true,

            // -- Import behavior (General) --
            UpdateOnlyChanged = true,
            OverwriteAdminEditableFields = false,

            // -- Data categories: Customer Groups & Customers --
            ImportCustomerGroups = true,
            ImportDefaultGroupAsRole = false,
            ImportCustomers = true,
            ImportInactiveCustomers = true,
            ImportDeletedCustomers = false,
            ImportGuestCustomersAsGuests = true,
            PasswordMode = Domain.PasswordMode.RandomPasswordNoEmail,
            FixedPassword = string.Empty,
            SendPasswordRecoveryOnlyToCustomersWithOrders = true,
            DefaultCustomerRoleSystemName = NopCustomerDefaults.RegisteredRoleName,
            ExtraCustomerRoleSystemName = string.Empty,
            AllowInvalidEmails = false,
            ImportNewsletterSubscriptions = true,
            ImportAddresses = true,

            // -- Data categories: Orders --
            ImportOrders = true,
            OrdersFromDateUtc = null,
            OrdersToDateUtc = null,
            ImportUnpaidOrders = true,
            ImportCancelledOrders = true,
            OrderNumberMode = Domain.OrderNumberMode.PrestaShopReference,
            OrderNumberPrefix = string.Empty,
            OrderAmountsInDefaultCurrency = false,
            UnknownCurrencyMode = Domain.UnknownCurrencyMode.UsePrimaryRate1,
            PaymentMethodFromModule = true,
            CreateShipmentsFromOrderCarriers = true,

            // -- Data categories: Order messages & refunds --
            ImportOrderNotes = true,
            ImportCustomerMessagesAsOrderNotes = true,
            ShowCustomerMessagesToCustomer = false,
            ImportOrderSlipsAsRefunds = true,
            PlaceholderProductsForDeletedProducts = true,

            // -- Data categories: Inventory adjustments --
            AdjustStockOnOrderImport = false,

            // -- Data categories: Cart Rules & Coupons --
            ImportCartRules = true,
            ImportCustomerSpecificCartRules = false,
            RecordDiscountUsage = true,

            // -- Data categories: CMS Pages --
            ImportCmsPages = true,
            ImportInactiveCmsPages = true,
            TopicTemplateId = 0,

            // -- Data categories: Redirects & SEO --
            ImportRedirects = true,
            RedirectsEnabled = true,
            RedirectStatusCode = StatusCodes.Status301MovedPermanently,
            RedirectPreserveQueryString = true,
            RedirectLegacyUrls = true,
            MaterializeEntityRedirects = false,

            // -- Advanced (Performance & reliability) --
            PageSize = PrestashopMigrationDefaults.DefaultPageSize,
            RequestTimeoutSeconds = PrestashopMigrationDefaults.DefaultRequestTimeoutSeconds,
            FailOnErrorThresholdPercent = 25,

            // -- Advanced (Logging & maintenance) --
            LogMode = Domain.MigrationLogMode.All,
            StaleAfterMinutes = 3,
            AutoResumeAfterRestart = true,
            StagingRetentionDays = 7,
            PasswordRecoveryBatchSize = 200,
            LogRetentionDays = 30,

            showDebugInfo = false,

            Version = 100,
        });

        // Skips the insert when a task with the same Type already exists, for example after a
        // reinstall where the task row was kept.
        await InstallScheduleTasksAsync();

        // Locale resources are added after the settings and the task, and still before the base
        // install.
        await InstallLocaleResources.InstallAsync();

        await base.InstallAsync();
    }

    public override async Task UninstallAsync()
    {
        // Deletes, in one repository call, every generic attribute whose Key begins with the
        // literal prefix given here. This runs before the settings are removed.
        await _genericAttributeRepository.DeleteAsync(ga => ga.Key.StartsWith("GENERIC_ATTRIBUTE_KEY_PREFIX"));

        // Removes all stored PrestashopMigrationSettings values, so a later install starts again
        // from the defaults written in InstallAsync.
        await _settingService.DeleteSettingAsync<PrestashopMigrationSettings>();

        // Identify the recurring task by its fixed Type; an admin may have renamed its display
        // name, so a Name-keyed delete could silently match nothing.
        var task = await _scheduleTaskService.GetTaskByTypeAsync(PrestashopMigrationDefaults.WatchdogTask.Type);
        // A missing task is tolerated, such as one an admin deleted by hand. In that case nothing
        // is deleted and uninstall continues.
        if (task is not null)
            await _scheduleTaskService.DeleteTaskAsync(task);

        // Passes a prefix to the locale resource helper to remove the plugin's strings.
        await InstallLocaleResources.UnInstallAsync("LOCALE_RESOURCE_PREFIX");

        // The base uninstall runs last, after the plugin's own data has been removed.
        await base.UninstallAsync();
    }

    /// <inheritdoc />
    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        // Ensure package tables exist before anything touches them.
        await SchemaRepair.EnsureSchemaAsync();

        // Reads the stored settings so their Version can be compared with the current one.
        var settings = await _settingService.LoadSettingAsync<PrestashopMigrationSettings>();

        // Acts as a one-way gate. A stored Version of 0 becomes 100 and is saved, while 100 or
        // higher skips the block, so repeating the update changes nothing here.
        if (settings.Version < 100)
        {
            settings.Version = 100;
            // Saves only the Version property and leaves every other stored setting untouched.
            // ClearCacheAsync then drops cached setting values so later loads read 100.
            await _settingService.SaveSettingAsync(settings, s => s.Version);
            await _settingService.ClearCacheAsync();
        }

        // Re-registers the watchdog if it was deleted, and leaves an existing task as it is.
        await InstallScheduleTasksAsync();

        // Brings the plugin's locale resources up to date with this build before the base update.
        await InstallLocaleResources.UpdateAsync();

        // The base update runs last, once the schema, settings, task and resources are current.
        await base.UpdateAsync(currentVersion, targetVersion);
    }

    #endregion
}
