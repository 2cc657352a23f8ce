/*
 * Manages the redirect rows from the admin: a filtered grid, create, edit, bulk delete, a bulk
 * target refresh and a path tester. Create and Edit use the same steps. ValidateAsync checks the
 * form, ApplyModel copies it onto the row, and EditViewAsync redisplays the form when validation
 * fails. Rows created here are always of the Manual kind. TestPath replays the lookup through
 * MigrationRedirectService: it splits off the query, strips a language prefix and calls FindAsync.
 * It then picks the status code, falling back to the store's setting.
 */
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.WebUtilities;
using Nop.Core;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Controllers;

/// <summary>
/// Admin page of the redirect rows: search, add, edit, delete, refresh targets and test a path.
/// </summary>
public class PrestashopMigrationRedirectController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly IStoreService _storeService;
    protected readonly MigrationRedirectService _redirectService;
    protected readonly MigrationSettingsService _settingsService;

    #endregion

    #region Ctor

    public PrestashopMigrationRedirectController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        IStoreService storeService,
        MigrationRedirectService redirectService,
        MigrationSettingsService settingsService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _storeService = storeService;
        _redirectService = redirectService;
        _settingsService = settingsService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// With a null firstText the list holds only the stores, as the edit form needs. Otherwise it
    /// starts with an item of value "0", which RedirectList reads as "all stores".
    /// </summary>
    protected async Task<IList<SelectListItem>> PrepareStoresAsync(string firstText)
    {
        var stores = new List<SelectListItem>();
        if (firstText != null)
            stores.Add(new SelectListItem(firstText, "0"));
        foreach (var store in await _storeService.GetAllStoresAsync())
            stores.Add(new SelectListItem(store.Name, store.Id.ToString()));

        return stores;
    }

    /// <summary>
    /// The dropdowns are rebuilt on every render because a posted model does not bring them back.
    /// Status code "0" is the "default" choice, which TestPath resolves to the store's
    /// RedirectStatusCode setting.
    /// </summary>
    protected async Task<IActionResult> EditViewAsync(RedirectModel model)
    {
        model.AvailableStores = await PrepareStoresAsync(null);
        model.AvailableStatusCodes = new List<SelectListItem>
        {
            new(await _localizationService.GetResourceAsync(PrestashopMigrationDefaults.ResourcePrefix + "Redirects.StatusCode.Default"), "0"),
            new("301", "301"),
            new("302", "302")
        };

        return View("~/Plugins/Misc.PrestashopMigrationToolkit/Areas/Admin/Views/PrestashopMigrationRedirectEdit.cshtml", model);
    }

    /// <summary>
    /// CurrentTarget and FollowEntity use the same test: NopEntityId &gt; 0. For such a row the
    /// view shows the entity's current path from the service, not the stored TargetUrl, and the
    /// form's follow box starts checked.
    /// </summary>
    protected async Task<RedirectModel> PrepareRedirectModelAsync(MigrationRedirect redirect)
    {
        return new RedirectModel
        {
            Id = redirect.Id,
            StoreId = redirect.StoreId,
            SourcePath = redirect.SourcePath,
            TargetUrl = redirect.TargetUrl,
            CurrentTarget = redirect.NopEntityId > 0 ? await _redirectService.GetEntityPathAsync(redirect.NopEntityName, redirect.NopEntityId) : redirect.TargetUrl,
            KindId = redirect.KindId,
            Kind = await _localizationService.GetLocalizedEnumAsync(redirect.Kind),
            NopEntityName = redirect.NopEntityName,
            NopEntityId = redirect.NopEntityId,
            FollowEntity = redirect.NopEntityId > 0,
            StatusCode = redirect.StatusCode,
            IsActive = redirect.IsActive,
            HitCount = redirect.HitCount,
            LastHit = redirect.LastHitUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(redirect.LastHitUtc.Value, DateTimeKind.Utc) : null,
            RunId = redirect.RunId,
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(redirect.CreatedOnUtc, DateTimeKind.Utc)
        };
    }

    /// <summary>
    /// Copies the form onto the row; the row keeps its entity target only while it follows the entity.
    /// </summary>
    protected static void ApplyModel(RedirectModel model, MigrationRedirect redirect)
    {
        // Kind, Id, hit counters, run and creation time are not copied, so an edit keeps them;
        // Create sets Kind and CreatedOnUtc itself.
        redirect.StoreId = model.StoreId;
        redirect.SourcePath = model.SourcePath;
        // Trimming keeps stray spaces out of the stored target; a null target stays null.
        redirect.TargetUrl = model.TargetUrl?.Trim();
        redirect.NopEntityName = model.FollowEntity ? model.NopEntityName : null;
        redirect.NopEntityId = model.FollowEntity ? model.NopEntityId : 0;
        redirect.StatusCode = model.StatusCode;
        redirect.IsActive = model.IsActive;
    }

    /// <summary>
    /// A blank source path and a duplicate one are reported on the same field. The duplicate check
    /// is per store and passes model.Id so that the row being edited does not clash with itself.
    /// The result is the whole ModelState, so binding errors also fail validation.
    /// </summary>
    protected async Task<bool> ValidateAsync(RedirectModel model)
    {
        if (string.IsNullOrWhiteSpace(model.SourcePath))
            ModelState.AddModelError(nameof(model.SourcePath), await _localizationService.GetResourceAsync(PrestashopMigrationDefaults.ResourcePrefix + "Redirects.SourcePathRequired"));
        else if (await _redirectService.PathExistsAsync(model.StoreId, model.SourcePath, model.Id))
            ModelState.AddModelError(nameof(model.SourcePath), await _localizationService.GetResourceAsync(PrestashopMigrationDefaults.ResourcePrefix + "Redirects.SourcePathExists"));

        return ModelState.IsValid;
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int? runId = null)
    {
        var allText = await _localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.All");
        // The target store is used only to read whether redirects are enabled, which the page
        // shows.
        var storeId = await _settingsService.GetTargetStoreIdAsync(0);
        var model = new RedirectSearchModel
        {
            RunId = runId is > 0 ? runId : null,
            AvailableStores = await PrepareStoresAsync(allText),
            AvailableKinds = (await RedirectKind.Manual.ToSelectListAsync(false)).ToList(),
            RedirectsEnabled = (await _settingsService.LoadAsync(storeId)).RedirectsEnabled
        }.SetGridPageSize();
        // The "all" item is added after the initializer because the kinds come from the enum's
        // select list; its value "0" means "any kind" in RedirectList.
        model.AvailableKinds.Insert(0, new SelectListItem(allText, "0"));

        return View("~/Plugins/Misc.PrestashopMigrationToolkit/Areas/Admin/Views/PrestashopMigrationRedirect.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RedirectList(RedirectSearchModel searchModel)
    {
        // Store, kind and run filters of 0 or below become null; Page - 1 converts the grid's
        // 1-based page to the service's 0-based one.
        var redirects = await _redirectService.SearchAsync(
            searchModel.StoreId > 0 ? searchModel.StoreId : null,
            searchModel.KindId > 0 ? searchModel.KindId : null,
            searchModel.RunId is > 0 ? searchModel.RunId : null,
            searchModel.SearchText,
            searchModel.Page - 1,
            searchModel.PageSize);
        // Store names are loaded once for the whole page instead of once per row.
        // GetValueOrDefault leaves StoreName null for a store id not in the list, such as 0.
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);
        var model = await new RedirectListModel().PrepareToGridAsync(searchModel, redirects, () => redirects.SelectAwait(async redirect =>
        {
            var redirectModel = await PrepareRedirectModelAsync(redirect);
            redirectModel.StoreName = stores.GetValueOrDefault(redirect.StoreId);
            return redirectModel;
        }));

        return Json(model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Create()
    {
        // A new row starts on the target store, as Manual and active.
        return await EditViewAsync(new RedirectModel
        {
            StoreId = await _settingsService.GetTargetStoreIdAsync(0),
            KindId = (int)RedirectKind.Manual,
            IsActive = true
        });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Create(RedirectModel model)
    {
        // Resetting Id stops a posted id from reaching an existing row. With Id 0, the duplicate
        // check excludes no row.
        model.Id = 0;
        if (!await ValidateAsync(model))
            return await EditViewAsync(model);

        // Kind and CreatedOnUtc are set here because ApplyModel does not copy them.
        var redirect = new MigrationRedirect { Kind = RedirectKind.Manual, CreatedOnUtc = DateTime.UtcNow };
        ApplyModel(model, redirect);
        await _redirectService.InsertAsync(redirect);

        return RedirectToAction(nameof(List));
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Edit(int id)
    {
        var redirect = await _redirectService.GetByIdAsync(id);
        if (redirect == null)
            return RedirectToAction(nameof(List));

        return await EditViewAsync(await PrepareRedirectModelAsync(redirect));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Edit(RedirectModel model)
    {
        // A row that no longer exists sends the admin back to the list without validating the
        // form.
        var redirect = await _redirectService.GetByIdAsync(model.Id);
        if (redirect == null)
            return RedirectToAction(nameof(List));

        if (!await ValidateAsync(model))
            return await EditViewAsync(model);

        ApplyModel(model, redirect);
        await _redirectService.UpdateAsync(redirect);

        return RedirectToAction(nameof(List));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> DeleteSelected(ICollection<int> selectedIds)
    {
        // A null or empty selection answers 204 and deletes nothing.
        if (selectedIds == null || !selectedIds.Any())
            return NoContent();

        await _redirectService.DeleteAsync(selectedIds.ToArray());
        return Json(new { Result = true });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RefreshTargets(RedirectSearchModel searchModel)
    {
        // StoreId 0 becomes null, so the refresh covers all stores; the service's count is
        // returned as "updated".
        var updated = await _redirectService.RefreshTargetsAsync(searchModel.StoreId > 0 ? searchModel.StoreId : null);
        return Json(new { updated });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> TestPath(RedirectSearchModel searchModel)
    {
        // With no store chosen, the path is tested against the plugin's target store.
        var storeId = searchModel.StoreId > 0 ? searchModel.StoreId : await _settingsService.GetTargetStoreIdAsync(0);
        // The input is split at its first '?'. For example, "/en/shoes?id=5" gives the path
        // "/en/shoes" and a query parsed from "?id=5". Without a '?', the whole input is the path
        // and the query is empty.
        var testPath = searchModel.TestPath?.Trim() ?? string.Empty;
        var queryIndex = testPath.IndexOf('?');
        var path = queryIndex >= 0 ? testPath[..queryIndex] : testPath;
        var query = new QueryCollection(QueryHelpers.ParseQuery(queryIndex >= 0 ? testPath[queryIndex..] : null));

        // The lookup key is the path without its language prefix; the full path is passed to
        // FindAsync as well.
        var (_, lookupPath) = await _redirectService.SplitLanguagePrefixAsync(path, storeId);
        var match = await _redirectService.FindAsync(storeId, lookupPath, query, path);
        // A row's own 301 or 302 takes precedence. Any other value, including the default 0, falls
        // back to the store's RedirectStatusCode setting.
        var statusCode = match?.StatusCode is StatusCodes.Status301MovedPermanently or StatusCodes.Status302Found ? match.StatusCode : (await _settingsService.LoadAsync(storeId)).RedirectStatusCode;

        // A miss answers found = false with no target and status code 0.
        return Json(match == null ? new { found = false, targetUrl = (string)null, statusCode = 0 } : new { found = true, targetUrl = match.TargetUrl, statusCode });
    }

    #endregion
}
