/*
 * Handles three admin actions of the settings page: the connection test and clearing or
 * downloading the plugin's log file. CheckConnection saves the posted form, checks the shop with
 * the saved settings and caches the result per target store. It then redraws Configure with a
 * success or error notice. The log-file actions report through notifications and redirect back to
 * Configure, except when there are bytes to download.
 */
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Controllers;

/// <summary>
/// Controller for internal store settings of plugin
/// </summary>
public partial class PrestashopMigrationSettingsController : BaseAdminController
{
    #region Methods

    /// <summary>
    /// This runs as the Configure post, but only when the form carries the "check-connection"
    /// button value.
    /// </summary>
    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("check-connection")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> CheckConnection(ConfigurationModel model)
    {
        // The debug flag is saved before the validity check, so it is kept even when the rest of
        // the form is invalid.
        await SaveDebugSettingsAsync(model);

        if (!ModelState.IsValid)
            return await Configure();

        // The settings are saved first so that the check uses the values just entered.
        await SaveSettingsAsync(model);

        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _migrationSettingsService.LoadAsync(storeScope);
        var targetStoreId = await _migrationSettingsService.GetTargetStoreIdAsync(storeScope);

        // The result is kept in _checkedConnection as well as in the cache below; a cancelled
        // request cancels the check.
        _checkedConnection = await _migrationSettingsService.CheckConnectionAsync(settings, targetStoreId, HttpContext.RequestAborted);
        // The key includes the target store id, so each store keeps its own last result. The
        // CacheTime of 1 replaces the default lifetime so the stored result expires soon.
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(PrestashopMigrationDefaults.ConnectionCacheKey, targetStoreId);
        cacheKey.CacheTime = 1;
        await _staticCacheManager.SetAsync(cacheKey, _checkedConnection);

        if (_checkedConnection.Success)
        {
            // The success text shows the shop name followed by "v. " and the version, or by the
            // store URL when no version came back.
            _notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.Misc.ZENDATRAPrestashopMigrationToolkit.CheckConnection.Success"), _checkedConnection.ShopName, string.IsNullOrEmpty(_checkedConnection.Version) ? _checkedConnection.StoreUrl : "v. " + _checkedConnection.Version));
        }
        else
        {
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.Misc.ZENDATRAPrestashopMigrationToolkit.CheckConnection.Error"), _checkedConnection.Error));
        }

        return await Configure();
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ClearLogFile()
    {
        // An empty or null error string means the file was cleared.
        var error = await _zendatraLogger.ClearLogFileAsync();
        if (string.IsNullOrEmpty(error))
        {
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.Misc.ZENDATRAPrestashopMigrationToolkit.ClearLogFileSusccessMessage"));
        }
        else
        {
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.Misc.ZENDATRAPrestashopMigrationToolkit.ClearLogFileErrorMessage"), error));
        }

        return RedirectToAction(nameof(Configure));
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> GetLogFile()
    {
        // Non-null bytes are sent as a text/plain download. Null bytes without an error raise a
        // warning, and null bytes with an error raise an error notice.
        var (bytes, error) = await _zendatraLogger.ReadAllBytesAsync();
        if (bytes != null)
        {
            return File(bytes, "text/plain", _zendatraLogger.GetFileName());
        }
        else
        {
            if (string.IsNullOrEmpty(error))
            {
                _notificationService.WarningNotification(await _localizationService.GetResourceAsync("Plugins.Misc.ZENDATRAPrestashopMigrationToolkit.GetLogFileWarningMessage"));
            }
            else
            {
                _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.Misc.ZENDATRAPrestashopMigrationToolkit.GetLogFileErrorMessage"), error));
            }

            return RedirectToAction(nameof(Configure));
        }
    }

    #endregion Methods
}
