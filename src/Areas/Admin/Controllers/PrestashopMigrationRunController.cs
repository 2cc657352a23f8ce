/*
 * Serves the admin pages and AJAX endpoints that start, watch, steer and remove migration runs for
 * one target nop store. Most actions first resolve the admin's store scope and the target store
 * through GetStoresAsync, load that store's settings, and check their preconditions in a fixed
 * order before touching the job runner. New runs go through CreateAndStartAsync, which stores a
 * run record and hands its id to MigrationJobRunner, deleting the record again if the runner
 * refuses it. Status and View build the same progress model, including the staleness check and the
 * pause, resume, cancel, undo and delete flags. Every action requires the manage-plugins
 * permission, and most reply with a small JSON object.
 */
using System.Text.Encodings.Web;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Controllers;

/// <summary>
/// Admin controller; the client side reads the success, message and runId fields of the JSON
/// replies and polls Status for progress.
/// </summary>
public class PrestashopMigrationRunController : BaseAdminController
{
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IStoreContext _storeContext;
    protected readonly IStoreService _storeService;
    protected readonly IWorkContext _workContext;
    /// <summary>
    /// The engine is only used directly to cancel a run that nothing is executing; all other starts
    /// and cancels go through the job runner below.
    /// </summary>
    protected readonly MigrationEngine _engine;
    protected readonly MigrationJobRunner _jobRunner;
    protected readonly MigrationLogService _logService;
    protected readonly MigrationRunService _runService;
    protected readonly MigrationSettingsService _settingsService;
    protected readonly MigrationStagingService _stagingService;

    public PrestashopMigrationRunController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreContext storeContext,
        IStoreService storeService,
        IWorkContext workContext,
        MigrationEngine engine,
        MigrationJobRunner jobRunner,
        MigrationLogService logService,
        MigrationRunService runService,
        MigrationSettingsService settingsService,
        MigrationStagingService stagingService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeContext = storeContext;
        _storeService = storeService;
        _workContext = workContext;
        _engine = engine;
        _jobRunner = jobRunner;
        _logService = logService;
        _runService = runService;
        _settingsService = settingsService;
        _stagingService = stagingService;
    }

    /// <summary>
    /// Puts the plugin's resource prefix in front of a short key, so "Failure.Running" is looked up
    /// as the prefix followed by "Failure.Running".
    /// </summary>
    protected async Task<string> ResourceAsync(string name) =>
        await _localizationService.GetResourceAsync(PrestashopMigrationDefaults.ResourcePrefix + name);

    /// <summary>
    /// Common reply shape for the AJAX actions; runId stays 0 when the reply does not concern a
    /// specific run.
    /// </summary>
    protected IActionResult JsonResult(bool success, string message, int runId = 0) =>
        Json(new { success, message, runId });

    /// <summary>
    /// Formats a UTC timestamp (or empty string, for a run property that's not set yet) in the admin viewer's time zone.
    /// </summary>
    protected async Task<string> FormatDateAsync(DateTime? utc) =>
        utc.HasValue
            ? (await _dateTimeHelper.ConvertToUserTimeAsync(utc.Value, DateTimeKind.Utc)).ToString("g",
                System.Globalization.CultureInfo.CurrentCulture)
            : string.Empty;

    /// <summary>
    /// Applies the run-dialog order-date filter, converting the picked calendar dates in the given time zone to
    /// UTC; the end date covers its whole day, and a missing date leaves that setting as it is
    /// </summary>
    protected void ApplyOrderDates(PrestashopMigrationSettings settings, StartRunModel model, TimeZoneInfo timeZone)
    {
        // Only the loaded settings object is changed here. Start carries these dates into the run
        // through ToOptionsJson, and Preview passes them to GetCountsAsync.
        if (model.OrdersFromDate.HasValue)
            settings.OrdersFromDateUtc = _dateTimeHelper.ConvertToUtcTime(model.OrdersFromDate.Value, timeZone);
        // The end date is moved to the last second of its day before conversion: a picked day D
        // becomes D 23:59:59 local time, so orders placed on the last day are included.
        if (model.OrdersToDate.HasValue)
            settings.OrdersToDateUtc = _dateTimeHelper.ConvertToUtcTime(
                model.OrdersToDate.Value.Date.AddDays(1).AddSeconds(-1), timeZone);
    }

    /// <summary>
    /// Returns the store scope the admin is currently working in and the store the plugin migrates
    /// </summary>
    protected async Task<(int storeScope, int targetStoreId)> GetStoresAsync()
    {
        // A scope of 0 means the admin is working in "all stores"; the settings service maps the
        // scope to the store the plugin migrates.
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

        return (storeScope, await _settingsService.GetTargetStoreIdAsync(storeScope));
    }

    protected async Task<RunProgressModel> PrepareProgressModelAsync(MigrationRun run)
    {
        // A run counts as stale only when all three hold: its status is Running, its heartbeat is
        // older than the configured limit, and the job runner confirms it is not executing it.
        // Such a run is shown as Interrupted.
        var staleAfter = await GetStaleAfterAsync();
        var isStale = run.Status == MigrationRunStatus.Running &&
            MigrationRunService.IsStale(run, staleAfter) &&
            !await _jobRunner.IsExecutingAsync(run, staleAfter);
        var isFinal = MigrationRunService.IsFinal(run);
        var store = await _storeService.GetStoreByIdAsync(run.StoreId);

        // The Can* flags decide which buttons the page offers. A stale run may be resumed or
        // deleted but not paused, and undo is offered only for import runs that are final, paused
        // or interrupted.
        var model = new RunProgressModel
        {
            Id = run.Id,
            StatusId = run.StatusId,
            Status =
                isStale
                    ? await _localizationService.GetLocalizedEnumAsync(MigrationRunStatus.Interrupted)
                    : await _localizationService.GetLocalizedEnumAsync(run.Status),
            ModeId = run.ModeId,
            Mode = await _localizationService.GetLocalizedEnumAsync(run.Mode),
            ShopUrl = run.ShopUrl,
            StoreName = store?.Name,
            CurrentStep = run.CurrentStepTypeId > 0
                ? await _localizationService.GetLocalizedEnumAsync((MigrationStepType)run.CurrentStepTypeId)
                : string.Empty,
            CreatedOn = await FormatDateAsync(run.CreatedOnUtc),
            StartedOn = await FormatDateAsync(run.StartedOnUtc),
            FinishedOn = await FormatDateAsync(run.FinishedOnUtc),
            LastError = run.LastError,
            IsStale = isStale,
            IsFinal = isFinal,
            PauseRequested = run.PauseRequested,
            CancelRequested = run.CancelRequested,
            CanPause = run.Status == MigrationRunStatus.Running && !isStale && !run.PauseRequested,
            CanResume =
                isStale ||
                run.Status is MigrationRunStatus.Created or MigrationRunStatus.Paused
                    or MigrationRunStatus.CompletedWithErrors or MigrationRunStatus.Failed
                    or MigrationRunStatus.Interrupted,
            CanCancel = !isFinal && !run.CancelRequested,
            CanUndo = run.Mode == MigrationRunMode.Import && (
                isFinal || run.Status is MigrationRunStatus.Paused or MigrationRunStatus.Interrupted),
            CanDelete = isFinal || isStale || run.Status is MigrationRunStatus.Created or MigrationRunStatus.Interrupted,
            SummaryJson = run.SummaryJson,
            StagingRows =
                await _stagingService.CountAsync(run.Id)
        };

        // The end of the elapsed time is the finish time if set; otherwise it is now for a running
        // run, or else the last heartbeat or update. For example, a paused run started at 10:00
        // with a heartbeat at 10:42 shows 00:42:00.
        if (run.StartedOnUtc.HasValue)
        {
            var elapsed = (run.FinishedOnUtc ?? (run.Status == MigrationRunStatus.Running
                    ? DateTime.UtcNow
                    : run.HeartbeatUtc ?? run.UpdatedOnUtc)) - run.StartedOnUtc.Value;

            // Durations of a day or more add a day count: 26 hours 3 minutes 4 seconds shows as
            // 1.02:03:04.
            model.Elapsed = elapsed.TotalDays >= 1
                ? elapsed.ToString(@"d\.hh\:mm\:ss")
                : elapsed.ToString(@"hh\:mm\:ss");
        }

        foreach (var step in await _runService.GetStepsAsync(run.Id))
        {
            // A completed step always shows 100 even if fewer rows were processed than extracted.
            // Otherwise the percentage is processed times 100 over extracted, computed in long
            // arithmetic and capped at 100, so 250 of 1000 gives 25. A step that has extracted
            // nothing shows 0.
            var percent = step.Status is MigrationStepStatus.Completed or MigrationStepStatus.CompletedWithErrors
                ? 100
                : step.Extracted > 0
                    ? (int)Math.Min(100, step.Processed * 100L / step.Extracted)
                    : 0;

            model.Steps.Add(new StepProgressModel
            {
                StepTypeId = step.StepTypeId,
                Name = await _localizationService.GetLocalizedEnumAsync(step.StepType),
                StatusId = step.StatusId,
                Status = await _localizationService.GetLocalizedEnumAsync(step.Status),
                Expected = step.Expected,
                Extracted = step.Extracted,
                Processed = step.Processed,
                Succeeded = step.Succeeded,
                Updated = step.Updated,
                Skipped = step.Skipped,
                Failed = step.Failed,
                Percent = percent,
                Message = step.Message,
                LastError = step.LastError
            });
        }

        // Only the ten most recent log lines are sent, which keeps each status poll small.
        foreach (var logItem in await _logService.GetLastAsync(run.Id, 10))
            model.LastLogs.Add(new LogLineModel
            {
                Id = logItem.Id,
                CreatedOn = await FormatDateAsync(logItem.CreatedOnUtc),
                LevelId = logItem.LogLevelId,
                Level = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
                Message = logItem.Message
            });

        // The error ranking is computed only once the run is final, giving the ten most frequent
        // messages with their counts.
        if (isFinal)
            foreach (var (message, count) in await _logService.GetTopErrorsAsync(run.Id, 10))
                model.TopErrors.Add(new TopErrorModel { Message = message, Count = count });

        return model;
    }

    /// <summary>
    /// Returns the time after which a running run is considered stale, taken from the settings and kept
    /// between 1 and 60 minutes
    /// </summary>
    protected async Task<TimeSpan> GetStaleAfterAsync() =>
        TimeSpan.FromMinutes(
            Math.Clamp((await _settingsService.LoadAsync(0)).StaleAfterMinutes, 1, 60));

    /// <summary>
    /// Returns whether the admin is running a multi-store nop in the "all stores" scope: then a migration as well
    /// as clearing would not know which nop store to act on, so they need one store chosen first
    /// </summary>
    protected async Task<bool> IsStoreMissingAsync(int storeScope) =>
        storeScope == 0 && (await _storeService.GetAllStoresAsync()).Count > 1;

    /// <summary>
    /// Clears the run's requests, error and finish time, and marks a running, failed or completed-with-errors
    /// run as interrupted, so the job runner can pick it up again
    /// </summary>
    /// <param name="run">The run</param>
    protected async Task PrepareResumeAsync(MigrationRun run)
    {
        // Any pause or cancel request left from before would otherwise still be set on the run
        // when it starts again.
        run.CancelRequested = false;
        run.PauseRequested = false;
        run.LastError = null;
        run.FinishedOnUtc = null;

        // Created, Paused and Interrupted runs keep their status; only these three are moved to
        // Interrupted.
        if (run.Status is MigrationRunStatus.Running or MigrationRunStatus.CompletedWithErrors or MigrationRunStatus.Failed)
            run.Status = MigrationRunStatus.Interrupted;

        // Saved before the caller asks the job runner to start, so the runner reads the cleared
        // state.
        await _runService.UpdateRunAsync(run);
    }

    /// <summary>
    /// Creates a run and hands it over to the job runner
    /// </summary>
    /// <param name="storeId">The id of the target nop store</param>
    /// <param name="mode">The run mode</param>
    /// <param name="steps">The steps to execute</param>
    /// <param name="optionsJson">The migration options as a JSON string</param>
    /// <returns>The started run or null, when the job runner could not start it</returns>
    protected async Task<MigrationRun> CreateAndStartAsync(int storeId, MigrationRunMode mode,
        IEnumerable<MigrationStepType> steps, string optionsJson)
    {
        // Settings come from the given store, not the admin's scope, so undo of an older run uses
        // that run's store. The normalized shop URL and the current admin's customer id are
        // recorded on the run.
        var settings = await _settingsService.LoadAsync(storeId);
        var run = await _runService.CreateRunAsync(storeId, MigrationSettingsService.NormalizeStoreUrl(settings.StoreUrl), mode, steps, optionsJson,
            (await _workContext.GetCurrentCustomerAsync()).Id);

        // If the runner refuses the run, the record just created is removed, so no run is left
        // behind in Created status that nothing will execute.
        if (await _jobRunner.TryStartAsync(run.Id))
            return run;

        await _runService.DeleteRunAsync(run);

        return null;
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Index()
    {
        var (activeStoreScopeConfiguration, targetStoreId) = await GetStoresAsync();
        var settings = await _settingsService.LoadAsync(targetStoreId);
        var stores = await _storeService.GetAllStoresAsync();

        var model = new DashboardModel
        {
            ActiveStoreScopeConfiguration = activeStoreScopeConfiguration,
            TargetStoreId = targetStoreId,
            TargetStoreName = stores.FirstOrDefault(store => store.Id == targetStoreId)?.Name,
            ChooseStoreWarning = activeStoreScopeConfiguration == 0 && stores.Count > 1,
            Enabled = settings.Enabled,
            IsConfigured = MigrationSettingsService.HasCredentials(settings),
            ShopUrl = MigrationSettingsService.NormalizeStoreUrl(settings.StoreUrl),
            OrdersFromDate = settings.OrdersFromDateUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.OrdersFromDateUtc.Value, DateTimeKind.Utc)
                : null,
            OrdersToDate = settings.OrdersToDateUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.OrdersToDateUtc.Value, DateTimeKind.Utc)
                : null
        };

        model.RunSearch.StoreId = targetStoreId;
        model.RunSearch.SetGridPageSize();

        // The connection is only checked when credentials exist. Any exception becomes a message
        // on the page instead of failing the whole dashboard.
        if (model.IsConfigured)
            try
            {
                model.Connection = await _settingsService.GetCachedConnectionAsync(settings, targetStoreId, HttpContext.RequestAborted);

                if (!model.Connection.Success)
                    model.ConnectionError = model.Connection.Error;
            }
            catch (Exception ex)
            {
                model.ConnectionError = ex.Message;
            }

        // Resource names are compared case-insensitively. The set is null when the connection
        // failed or listed no granted resources, and then no step is disabled for missing access.
        var granted = model.Connection?.Success == true && model.Connection.GrantedResources.Any()
            ? new HashSet<string>(model.Connection.GrantedResources, StringComparer.OrdinalIgnoreCase)
            : null;

        foreach (var stepType in MigrationSteps.GetSelectableSteps())
        {
            // A step whose required resources are not all granted is disabled, unselected and
            // explained by listing the missing names, for example "a, b".
            var missingResources =
                granted == null
                    ? []
                    : MigrationSteps.GetRequiredResources(stepType, settings).Where(resource => !granted.Contains(resource)).ToList();
            // The expected row count comes from the connection's counts; it stays null when the
            // connection has no entry for this step.
            var count = model.Connection?.Counts.FirstOrDefault(item => item.StepTypeId == (int)stepType);

            model.Steps.Add(new StepSelectionModel
            {
                StepTypeId = (int)stepType,
                Name = await _localizationService.GetLocalizedEnumAsync(stepType),
                Description = await ResourceAsync($"{nameof(MigrationStepType)}.{stepType}.Description"),
                Selected = MigrationSteps.IsSelectedBySettings(settings, stepType) && !missingResources.Any(),
                Expected = count?.Count,
                Disabled = missingResources.Any(),
                DisabledReason = missingResources.Any()
                    ? string.Format(await ResourceAsync("Steps.MissingResource"), string.Join(", ", missingResources))
                    : null
            });
        }

        // A LatestRunId of 0 tells the page there is no run for this store yet.
        var latestRun = await _runService.GetLatestRunAsync(targetStoreId);
        model.LatestRunId = latestRun != null ? latestRun.Id : 0;
        // Set only when the runner is busy and some Running run belongs to a different store, so
        // the page can tell a foreign run apart from its own.
        model.OtherRunExecuting =
            await _jobRunner.IsRunningAsync() &&
            (await _runService.GetRunsByStatusAsync(MigrationRunStatus.Running)).Any(run => run.StoreId != targetStoreId);

        if (!settings.Enabled)
            _notificationService.WarningNotification(await ResourceAsync("DisabledTip"), true);

        // The view is addressed by its full plugin path.
        return View("~/Plugins/Misc.PrestashopMigrationToolkit/Areas/Admin/Views/Run/Index.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Preview(StartRunModel model)
    {
        // Preview only needs credentials; unlike Start it does not check the chosen store or the
        // enabled flag.
        var targetStoreId = (await GetStoresAsync()).targetStoreId;
        var settings = await _settingsService.LoadAsync(targetStoreId);

        if (!MigrationSettingsService.HasCredentials(settings))
            return JsonResult(false, await ResourceAsync("Failure.NotConfigured"));

        ApplyOrderDates(settings, model, await _dateTimeHelper.GetCurrentTimeZoneAsync());

        try
        {
            // Count entries whose StepTypeId is 0 or below are dropped, so only entries tied to a
            // step reach the dialog.
            var counts = await _settingsService.GetCountsAsync(settings, null, HttpContext.RequestAborted);

            return Json(new
            {
                success = true,
                counts = counts
                    .Where(count => count.StepTypeId > 0)
                    .Select(count => new { stepTypeId = count.StepTypeId, count = count.Count, error = count.Error })
            });
        }
        catch (Exception ex)
        {
            // Connection or API errors are returned as the message instead of throwing, so the
            // dialog can show them.
            return JsonResult(false, ex.Message);
        }
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Start(StartRunModel model)
    {
        // The checks below run in order: store chosen, plugin enabled, credentials present, at
        // least one valid step, runner idle. The first failure decides the reply.
        var (storeScope, targetStoreId) = await GetStoresAsync();

        if (await IsStoreMissingAsync(storeScope))
            return JsonResult(false, await ResourceAsync("Failure.ChooseStore"));

        var settings = await _settingsService.LoadAsync(targetStoreId);

        if (!settings.Enabled)
            return JsonResult(false, await ResourceAsync("Failure.Disabled"));

        if (!MigrationSettingsService.HasCredentials(settings))
            return JsonResult(false, await ResourceAsync("Failure.NotConfigured"));

        var selectableSteps = MigrationSteps.GetSelectableSteps();
        // Ids that are not selectable steps are dropped and duplicates removed, so [3, 3, 999]
        // yields [3] when 3 is selectable. A null list ends up empty and is answered with NoSteps.
        var steps = (model.Steps ?? []).Select(id => (MigrationStepType)id).Where(selectableSteps.Contains).Distinct().ToList();

        if (!steps.Any())
            return JsonResult(false, await ResourceAsync("Failure.NoSteps"));

        // This is checked before anything is created. CreateAndStartAsync still handles the case
        // where the runner refuses afterwards.
        if (await _jobRunner.IsRunningAsync())
            return JsonResult(false, await ResourceAsync("Failure.Running"));

        ApplyOrderDates(settings, model, await _dateTimeHelper.GetCurrentTimeZoneAsync());
        // A dry run is started in Preview mode; otherwise the run imports.
        var run = await CreateAndStartAsync(targetStoreId, model.DryRun ? MigrationRunMode.Preview : MigrationRunMode.Import,
            steps, MigrationSettingsService.ToOptionsJson(settings));

        // A refused start gets the same Running message as the earlier busy check.
        return run != null
            ? JsonResult(true, string.Format(await ResourceAsync("Started"), run.Id), run.Id)
            : JsonResult(false, await ResourceAsync("Failure.Running"));
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Status(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // The notFound flag lets a polling client stop when the run has been deleted.
        return run == null ? Json(new { notFound = true }) : Json(await PrepareProgressModelAsync(run));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Pause(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // Only a run whose stored status is Running can be paused. A stale run keeps Running as
        // its status, so it also passes this check.
        if (run == null || run.Status != MigrationRunStatus.Running)
            return JsonResult(false, await ResourceAsync("Failure.NotRunning"));

        // This only records a pause request on the run; the status is not changed here.
        await _runService.SetRequestsAsync(run.Id, pause: true);

        return JsonResult(true, await ResourceAsync("Paused"), run.Id);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Resume(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // Every status except Completed and Cancelled may be resumed, including a stale run whose
        // status still reads Running.
        if (run == null || run.Status is MigrationRunStatus.Completed or MigrationRunStatus.Cancelled)
            return JsonResult(false, await ResourceAsync("Failure.NotResumable"));

        // A busy runner refuses the resume before PrepareResumeAsync changes the run.
        if (await _jobRunner.IsRunningAsync())
            return JsonResult(false, await ResourceAsync("Failure.Running"));

        await PrepareResumeAsync(run);

        return await _jobRunner.TryStartAsync(run.Id)
            ? JsonResult(true, string.Format(await ResourceAsync("Resumed"), run.Id), run.Id)
            : JsonResult(false, await ResourceAsync("Failure.Running"), run.Id);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Cancel(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // Final runs cannot be cancelled; every other status goes on to one of the two paths
        // below.
        if (run == null || MigrationRunService.IsFinal(run))
            return JsonResult(false, await ResourceAsync("Failure.NotCancelable"));

        var staleAfter = await GetStaleAfterAsync();

        // While the runner is executing the run, the cancel is recorded on the run and passed to
        // the runner. Otherwise the engine cancels the run directly.
        if (await _jobRunner.IsExecutingAsync(run, staleAfter))
        {
            await _runService.SetRequestsAsync(run.Id, cancel: true);

            await _jobRunner.CancelAsync(run, staleAfter);
        }
        else
            // nothing is executing the run here (e.g. a run that was interrupted): stop it right away
            await _engine.CancelAsync(run.Id);

        return JsonResult(true, await ResourceAsync("CancelRequested"), run.Id);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RunList(RunSearchModel searchModel)
    {
        // A StoreId of 0 or less searches all stores. The grid's page number starts at 1, the
        // service's page index at 0.
        var runs = await _runService.SearchRunsAsync(searchModel.StoreId > 0 ? searchModel.StoreId : null,
            pageIndex: searchModel.Page - 1, pageSize: searchModel.PageSize);

        // A run whose store no longer exists gets a null store name from GetValueOrDefault.
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);

        var model = await new RunListModel().PrepareToGridAsync(searchModel, runs, () => runs.SelectAwait(async run =>
        {
            // One entry per step except Shop, as "name: done/extracted", where done is succeeded
            // plus updated, followed by ", N failed" when some failed. For example, 40 succeeded,
            // 5 updated, 50 extracted and 2 failed give "name: 45/50, 2 failed". Entries are
            // joined with "; ".
            var stepsSummary = string.Join("; ", await (await _runService.GetStepsAsync(run.Id))
                .Where(step => step.StepType != MigrationStepType.Shop)
                .SelectAwait(async step =>
                    string.Format("{0}: {1}/{2}", await _localizationService.GetLocalizedEnumAsync(step.StepType),
                        step.Succeeded + step.Updated, step.Extracted) +
                    (step.Failed > 0 ? $", {step.Failed} failed" : string.Empty))
                .ToListAsync());
            var isFinal = MigrationRunService.IsFinal(run);

            // The grid only offers undo and delete for final runs, which is stricter than the
            // progress model used by Status and View.
            return new RunModel
            {
                Id = run.Id,
                ModeId = run.ModeId,
                Mode = await _localizationService.GetLocalizedEnumAsync(run.Mode),
                StatusId = run.StatusId,
                Status = await _localizationService.GetLocalizedEnumAsync(run.Status),
                StoreName = stores.GetValueOrDefault(run.StoreId),
                ShopUrl = run.ShopUrl,
                CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(run.CreatedOnUtc, DateTimeKind.Utc),
                StartedOn = run.StartedOnUtc.HasValue
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(run.StartedOnUtc.Value, DateTimeKind.Utc)
                    : (DateTime?)null,
                FinishedOn = run.FinishedOnUtc.HasValue
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(run.FinishedOnUtc.Value, DateTimeKind.Utc)
                    : (DateTime?)null,
                StepsSummary = stepsSummary,
                MachineName = run.MachineName,
                CanUndo = run.Mode == MigrationRunMode.Import && isFinal,
                CanDelete = isFinal
            };
        }));

        return Json(model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> View(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // An unknown id sends the admin back to the dashboard instead of an error page.
        if (run == null)
            return RedirectToAction(nameof(Index));

        return View("~/Plugins/Misc.PrestashopMigrationToolkit/Areas/Admin/Views/Run/View.cshtml",
            await PrepareProgressModelAsync(run));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Undo(int id, bool hardDelete = false)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // Only import runs can be undone, and not while their status is Running.
        if (run == null || run.Mode != MigrationRunMode.Import || run.Status == MigrationRunStatus.Running)
            return JsonResult(false, await ResourceAsync("Failure.NotUndoable"));

        if (await _jobRunner.IsRunningAsync())
            return JsonResult(false, await ResourceAsync("Failure.Running"));

        // Undo options start from the current settings of the run's own store. The id of the run
        // to undo and the hard-delete flag are then added under their keys.
        var options = JObject.Parse(MigrationSettingsService.ToOptionsJson(await _settingsService.LoadAsync(run.StoreId)));
        options[MigrationUndoOptions.UndoRunIdKey] = run.Id;
        options[MigrationUndoOptions.HardDeleteKey] = hardDelete;

        var undoRun = await CreateAndStartAsync(run.StoreId, MigrationRunMode.Undo, [MigrationStepType.Undo], options.ToString());

        return undoRun != null
            ? JsonResult(true, string.Format(await ResourceAsync("UndoStarted"), run.Id, undoRun.Id), undoRun.Id)
            : JsonResult(false, await ResourceAsync("Failure.Running"));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> UndoAll(bool hardDelete = false)
    {
        var (storeScope, targetStoreId) = await GetStoresAsync();

        if (await IsStoreMissingAsync(storeScope))
            return JsonResult(false, await ResourceAsync("Failure.ChooseStore"));

        if (await _jobRunner.IsRunningAsync())
            return JsonResult(false, await ResourceAsync("Failure.Running"));

        var options = JObject.Parse(MigrationSettingsService.ToOptionsJson(await _settingsService.LoadAsync(targetStoreId)));
        // Same as Undo, but the run id key is set to 0 rather than to the id of a specific run.
        options[MigrationUndoOptions.UndoRunIdKey] = 0;
        options[MigrationUndoOptions.HardDeleteKey] = hardDelete;

        var undoRun = await CreateAndStartAsync(targetStoreId, MigrationRunMode.Undo, [MigrationStepType.Undo], options.ToString());

        return undoRun != null
            ? JsonResult(true, string.Format(await ResourceAsync("UndoAllStarted"), undoRun.Id), undoRun.Id)
            : JsonResult(false, await ResourceAsync("Failure.Running"));
    }

    /// <summary>
    /// Starts a run that deletes what the plugin created in the target nop store; a multi-store nop in the
    /// "all stores" scope needs a store chosen first
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ClearStore()
    {
        var (storeScope, targetStoreId) = await GetStoresAsync();

        if (await IsStoreMissingAsync(storeScope))
        {
            // This action answers with redirects and notifications instead of JSON; each failure
            // shows an error and returns to the dashboard.
            _notificationService.ErrorNotification(await ResourceAsync("Failure.ChooseStore"));

            return RedirectToAction(nameof(Index), "PrestashopMigrationRun", new { area = "Admin" });
        }

        if (await _jobRunner.IsRunningAsync())
        {
            _notificationService.ErrorNotification(await ResourceAsync("Failure.Running"));

            return RedirectToAction(nameof(Index), "PrestashopMigrationRun", new { area = "Admin" });
        }

        // The clear run uses the target store's current settings as its options.
        var run = await CreateAndStartAsync(targetStoreId, MigrationRunMode.Clear, [MigrationStepType.Clear], MigrationSettingsService.ToOptionsJson(await _settingsService.LoadAsync(targetStoreId)));

        if (run == null)
        {
            _notificationService.ErrorNotification(await ResourceAsync("Failure.Running"));

            return RedirectToAction(nameof(Index), "PrestashopMigrationRun", new { area = "Admin" });
        }

        _notificationService.SuccessNotification(string.Format(await ResourceAsync("Clear.Started"), run.Id));

        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Delete(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        if (run == null)
            return JsonResult(false, await ResourceAsync("Failure.NotFound"));

        // Deletion is refused only when the run's status is Running and the runner is busy. A run
        // marked Running while the runner is idle can still be deleted.
        if (run.Status == MigrationRunStatus.Running && await _jobRunner.IsRunningAsync())
            return JsonResult(false, await ResourceAsync("Failure.CantDelete"));

        // Staging rows and log lines of the run are deleted before the run record itself.
        await _stagingService.DeleteByRunAsync(run.Id);
        await _logService.DeleteByRunAsync(run.Id);
        await _runService.DeleteRunAsync(run);

        return JsonResult(true, await ResourceAsync("Deleted"));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> DeleteStaging(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // Staging data can only be dropped once the run is final; the number of deleted rows is
        // reported back.
        if (run == null || !MigrationRunService.IsFinal(run))
            return JsonResult(false, await ResourceAsync("Failure.CantDeleteStaging"));

        var deleted = await _stagingService.DeleteByRunAsync(run.Id);

        return JsonResult(true, string.Format(await ResourceAsync("StagingDeleted"), deleted));
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> DownloadSummary(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // A run without a summary redirects to the dashboard instead of returning an empty file.
        if (run == null || string.IsNullOrEmpty(run.SummaryJson))
            return RedirectToAction(nameof(Index));

        // The stored summary is sent as UTF-8 JSON named after the run id, so run 12 downloads as
        // "12.summary.json".
        return File(System.Text.Encoding.UTF8.GetBytes(run.SummaryJson), "application/json", $"{run.Id}.summary.json");
    }
}
