/*
 * Backs the admin page of the migration log and the grid on it. List builds the search form: three
 * dropdowns, each led by an "all" item with value "0", and an optional run filter. LogList
 * receives the posted form and turns every 0 or empty filter into null. It runs the search through
 * MigrationLogService and widens the date range to whole days in the admin's time zone before
 * converting it to UTC. Each returned row becomes a LogModel with localized enum names and times
 * shown in the user's zone.
 */
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Controllers;

/// <summary>
/// Admin page of the migration log: the lines of every run, filtered.
/// </summary>
public class PrestashopMigrationLogController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly MigrationLogService _logService;

    #endregion

    #region Ctor

    public PrestashopMigrationLogController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        MigrationLogService logService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _logService = logService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// The value argument only fixes which enum is listed; its own value plays no part. The "all"
    /// item is inserted at index 0 with value "0", which LogList reads as "no filter".
    /// </summary>
    protected static async Task<IList<SelectListItem>> PrepareEnumAsync<TEnum>(TEnum value, string allText) where TEnum : struct
    {
        var items = (await value.ToSelectListAsync(false)).ToList();
        items.Insert(0, new SelectListItem(allText, "0"));

        return items;
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int? runId = null)
    {
        var allText = await _localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.All");
        // A runId of 0 or below becomes null, so the page opens on the lines of every run;
        // SetGridPageSize fills in the grid's page size.
        var model = new LogSearchModel
        {
            RunId = runId is > 0 ? runId : null,
            AvailableStepTypes = await PrepareEnumAsync(MigrationStepType.Shop, allText),
            AvailableLogLevels = await PrepareEnumAsync(MigrationLogLevel.Info, allText),
            AvailableEntityTypes = await PrepareEnumAsync(PrestashopEntityType.Shop, allText)
        }.SetGridPageSize();

        return View("~/Plugins/Misc.PrestashopMigrationToolkit/Areas/Admin/Views/PrestashopMigrationLog.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> LogList(LogSearchModel searchModel)
    {
        // The time zone is read once and used for both date bounds.
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();
        // Both bounds cover whole days. CreatedFrom is cut to midnight and CreatedTo is moved to
        // the last second of its day, both in the admin's zone, then turned into UTC. For example,
        // a To of 5 March gives 5 March 23:59:59 local. The grid's Page counts from 1 and the
        // service's from 0, hence Page - 1.
        var logs = await _logService.SearchAsync(
            searchModel.CreatedFrom.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedFrom.Value.Date, timeZone) : null,
            searchModel.CreatedTo.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedTo.Value.Date.AddDays(1).AddSeconds(-1), timeZone) : null,
            searchModel.RunId is > 0 ? searchModel.RunId : null,
            searchModel.StepTypeId > 0 ? searchModel.StepTypeId : null,
            searchModel.LogLevelId > 0 ? searchModel.LogLevelId : null,
            searchModel.EntityTypeId > 0 ? searchModel.EntityTypeId : null,
            searchModel.SearchText,
            searchModel.Page - 1,
            searchModel.PageSize);
        // A log line may have no step or entity type, shown by an id of 0, so those names stay
        // null instead of localizing an empty enum value. The level is always localized.
        // CreatedOnUtc is marked as UTC before it is converted to the user's time.
        var model = await new LogListModel().PrepareToGridAsync(searchModel, logs, () => logs.SelectAwait(async log => new LogModel
        {
            Id = log.Id,
            RunId = log.RunId,
            StepTypeId = log.StepTypeId,
            StepType = log.StepTypeId > 0 ? await _localizationService.GetLocalizedEnumAsync(log.StepType) : null,
            LogLevelId = log.LogLevelId,
            LogLevel = await _localizationService.GetLocalizedEnumAsync(log.LogLevel),
            EntityTypeId = log.EntityTypeId,
            EntityType = log.EntityTypeId > 0 ? await _localizationService.GetLocalizedEnumAsync(log.EntityType) : null,
            PrestashopId = log.PrestashopId,
            NopEntityId = log.NopEntityId,
            Message = log.Message,
            Details = log.Details,
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(log.CreatedOnUtc, DateTimeKind.Utc)
        }));

        return Json(model);
    }

    #endregion
}
