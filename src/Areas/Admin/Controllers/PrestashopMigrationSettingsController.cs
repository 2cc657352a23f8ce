/*
 * Serves the plugin's admin settings page when its "save" form is posted, and supplies helpers
 * that fill the page's dropdown lists. The POST action saves the debug settings first, then checks
 * validation, saves the remaining settings, shows a success notice and renders the page again
 * through the parameterless Configure overload. PrepareListsAsync builds each option list from
 * enums, store services and a connection record that was checked or cached earlier.
 * ClearSettingsCacheAsync drops the same cached connection entries that PrepareListsAsync reads,
 * so a later render looks the connection up again.
 */
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Extensions;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Shipping;
using Nop.Services.Tax;
using Nop.Services.Topics;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Controllers;

public partial class PrestashopMigrationSettingsController : Nop.Web.Areas.Admin.Controllers.BaseAdminController
{
    #region Fields

    protected readonly ZENDATRALogger _zendatraLogger;
    protected readonly ICustomerService _customerService;
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly ISettingService _settingService;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly IStoreContext _storeContext;
    protected readonly ITaxCategoryService _taxCategoryService;
    protected readonly ITopicTemplateService _topicTemplateService;
    protected readonly IWarehouseService _warehouseService;
    protected readonly IWorkContext _workContext;
    protected readonly MigrationSettingsService _migrationSettingsService;
    /// <summary>
    /// This field is not readonly, unlike the injected services. When it is non-null,
    /// PrepareListsAsync takes the shop list from it and skips the cache lookup.
    /// </summary>
    protected ConnectionInfoModel _checkedConnection;

    #endregion

    #region Ctor

    public PrestashopMigrationSettingsController(ZENDATRALogger zendatraLogger,
                                                 ICustomerService customerService,
                                                 IDateTimeHelper dateTimeHelper,
                                                 IGenericAttributeService genericAttributeService,
                                                 ILocalizationService localizationService,
                                                 INotificationService notificationService,
                                                 ISettingService settingService,
                                                 IStaticCacheManager staticCacheManager,
                                                 IStoreContext storeContext,
                                                 ITaxCategoryService taxCategoryService,
                                                 ITopicTemplateService topicTemplateService,
                                                 IWarehouseService warehouseService,
                                                 IWorkContext workContext,
                                                 MigrationSettingsService migrationSettingsService)
    {
        _zendatraLogger = zendatraLogger;
        _customerService = customerService;
        _dateTimeHelper = dateTimeHelper;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeContext = storeContext;
        _taxCategoryService = taxCategoryService;
        _topicTemplateService = topicTemplateService;
        _warehouseService = warehouseService;
        _workContext = workContext;
        _migrationSettingsService = migrationSettingsService;
    }

    #endregion

    #region Utilities

    /// <param name="message">Message</param>
    protected async Task LogMessageAsync(string message)
    {
        // The settings load runs on every call, with argument 0, before it is known whether
        // anything gets logged. The message is written only while showDebugInfo is on; otherwise
        // the call does nothing.
        var settings = await _migrationSettingsService.LoadAsync(0);

        if (settings.showDebugInfo)
        {
            await _zendatraLogger.LogMessageAsync(message);
        }
    }

    protected async Task ClearSettingsCacheAsync()
    {
        // The setting service's cache and the all-settings dictionary key are cleared together, so
        // stale values are not read from either one. Removing by the connection prefix drops the
        // cached connection record for every store.
        await _settingService.ClearCacheAsync();
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
        await _staticCacheManager.RemoveByPrefixAsync(PrestashopMigrationDefaults.ConnectionCachePrefix);
    }

    /// <summary>
    /// The value argument only fixes TEnum; which member is passed does not change the list. Each
    /// item is copied into a new SelectListItem that keeps only Text and Value. Passing false means
    /// no entry comes back preselected.
    /// </summary>
    protected static async Task<IList<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem>> ToListAsync<TEnum>(TEnum value) where TEnum : struct
    {
        return (await value.ToSelectListAsync(false))
            .Select(item => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(item.Text, item.Value))
            .ToList();
    }

    protected async Task PrepareListsAsync(ConfigurationModel model, int storeScope)
    {
        // The full enum list is built, then cut down to the single Webservice entry, so the
        // source-mode dropdown offers only that one choice.
        model.AvailableSourceModes = (await ToListAsync(PrestashopSourceMode.Webservice))
            .Where(item => item.Value == ((int)PrestashopSourceMode.Webservice).ToString())
            .ToList();
        model.AvailableProductPriceTaxModes = await ToListAsync(ProductPriceTaxMode.Auto);
        model.AvailableSupplierModes = await ToListAsync(SupplierMode.Vendor);
        model.AvailableProductPublishModes = await ToListAsync(ProductPublishMode.AsInPrestaShop);
        model.AvailableMatchExistingProductsBys = await ToListAsync(MatchExistingProductsBy.None);
        model.AvailableSpecificPriceSaleModes = await ToListAsync(SpecificPriceSaleMode.OldPriceAndTierPrices);
        model.AvailableImageSourceModes = await ToListAsync(ImageSourceMode.Webservice);
        model.AvailablePasswordModes = await ToListAsync(PasswordMode.RandomPasswordNoEmail);
        model.AvailableOrderNumberModes = await ToListAsync(OrderNumberMode.PrestaShopReference);
        model.AvailableUnknownCurrencyModes = await ToListAsync(UnknownCurrencyMode.UsePrimaryRate1);
        model.AvailableLogModes = await ToListAsync(MigrationLogMode.All);
        // Each of the tax category, warehouse, topic template and shop lists starts with an entry
        // whose value is "0", ahead of the real records. The form can therefore post 0 for "none",
        // "keep" or "auto" instead of a real Id.
        model.AvailableTaxCategories.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(await _localizationService.GetResourceAsync("Admin.ZENDATRA.PrestashopMigration.Fields.None"), "0"));

        foreach (var taxCategory in await _taxCategoryService.GetAllTaxCategoriesAsync())
        {
            model.AvailableTaxCategories.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(taxCategory.Name, taxCategory.Id.ToString()));
        }

        model.AvailableWarehouses.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(await _localizationService.GetResourceAsync("Admin.ZENDATRA.PrestashopMigration.Fields.KeepWarehouse"), "0"));
        foreach (var warehouse in await _warehouseService.GetAllWarehousesAsync())
        {
            model.AvailableWarehouses.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(warehouse.Name, warehouse.Id.ToString()));
        }

        model.AvailableTopicTemplates.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(await _localizationService.GetResourceAsync("Admin.ZENDATRA.PrestashopMigration.Fields.KeepTopicTemplate"), "0"));
        foreach (var topicTemplate in await _topicTemplateService.GetAllTopicTemplatesAsync())
        {
            model.AvailableTopicTemplates.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(topicTemplate.Name, topicTemplate.Id.ToString()));
        }

        // Roles with no system name are left out, as are the Guests and Administrators roles. The
        // option value is the role's SystemName, not its Id, so it lines up with
        // DefaultCustomerRoleSystemName.
        foreach (var customerRole in (await _customerService.GetAllCustomerRolesAsync(true)).Where(role => !string.IsNullOrEmpty(role.SystemName) && role.SystemName != Nop.Core.Domain.Customers.NopCustomerDefaults.GuestsRoleName && role.SystemName != Nop.Core.Domain.Customers.NopCustomerDefaults.AdministratorsRoleName))
        {
            model.AvailableCustomerRoles.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(customerRole.Name, customerRole.SystemName));
        }

        // If the saved default role is not among the filtered roles, it is added with its system
        // name as the label, so the dropdown can still show the stored value.
        if (!string.IsNullOrEmpty(model.DefaultCustomerRoleSystemName) && !model.AvailableCustomerRoles.Any(item => item.Value == model.DefaultCustomerRoleSystemName))
        {
            model.AvailableCustomerRoles.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(model.DefaultCustomerRoleSystemName, model.DefaultCustomerRoleSystemName));
        }

        // Only two redirect options are offered, with values "301" and "302".
        model.AvailableRedirectStatusCodes.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(await _localizationService.GetResourceAsync("Admin.ZENDATRA.PrestashopMigration.Fields.RedirectPermanent302"), "301"));
        model.AvailableRedirectStatusCodes.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(await _localizationService.GetResourceAsync("Admin.ZENDATRA.PrestashopMigration.Fields.RedirectTemporary307"), "302"));

        model.AvailableShops.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(await _localizationService.GetResourceAsync("Admin.ZENDATRA.PrestashopMigration.Fields.ShopAuto"), "0"));
        // The connection checked in this request takes priority. Otherwise the cache is read only
        // when the model is configured, with a key built from the target store resolved from
        // storeScope and null as the fallback. With neither source, the shop list stays at the
        // single auto entry.
        var cachedConnection = _checkedConnection ?? (model.IsConfigured
            ? await _staticCacheManager.GetAsync<ConnectionInfoModel>(_staticCacheManager.PrepareKeyForDefaultCache(PrestashopMigrationDefaults.ConnectionCacheKey, await _migrationSettingsService.GetTargetStoreIdAsync(storeScope)), (ConnectionInfoModel)null)
            : null);
        foreach (var shop in cachedConnection?.Shops ?? new List<ConnectionShopModel>())
        {
            // Each shop's label joins its Id and name, adding the URL in parentheses only when one
            // is set. For example, Id 5 named Main with no URL gives the label "5: Main" and the
            // value "5".
            model.AvailableShops.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem($"{shop.Id}: {shop.Name}{(string.IsNullOrEmpty(shop.Url) ? string.Empty : " (" + shop.Url + ")")}", shop.Id.ToString()));
        }

        // A saved ShopId that has no matching option, such as 3 when no connection is cached, gets
        // a bare "3"/"3" entry. This keeps the stored choice visible. A ShopId of 0 is already
        // covered by the auto entry.
        if (model.ShopId > 0 && !model.AvailableShops.Any(item => item.Value == model.ShopId.ToString()))
        {
            model.AvailableShops.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(model.ShopId.ToString(), model.ShopId.ToString()));
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// This action handles a POST to Configure only when the form carries a "save" value. It
    /// requires the manage-plugins permission.
    /// </summary>
    [HttpPost, ActionName("Configure")]
    [FormValueRequired("save")]
    [CheckPermission(Nop.Services.Security.StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        // The debug settings are saved before validation, so they persist even when the rest of
        // the form fails validation and is not saved.
        await SaveDebugSettingsAsync(model);

        if (!ModelState.IsValid)
        {
            // The invalid model is not saved; the page is rebuilt by the parameterless overload.
            return await Configure();
        }

        await SaveSettingsAsync(model);
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.ZENDATRA.PrestashopMigration.Saved"));

        // After a save, the action renders the page again through the parameterless overload
        // rather than redirecting.
        return await Configure();
    }

    #endregion
}
