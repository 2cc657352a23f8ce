/*
 * Runs one migration job end to end. RunAsync loads the run, marks it Running, and then either
 * hands it to the undo or clear service or walks the ordered steps, passing each one through its
 * registered IEntityMigrator via RunStepAsync. All helpers share one MigrationContext (run,
 * settings, current step, step map, bag) and read and change it in place. Within a step,
 * extraction runs when the status is Pending or Extracting, loading when it is Extracted or
 * Loading, and post-load after both. Pause, cancel and timeout arrive as exceptions and map to run
 * statuses, and the finally block saves the outcome with a rebuilt summary.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;

public class MigrationEngine
{
    protected readonly CurrencySettings _currencySettings;
    protected readonly ICurrencyService _currencyService;
    protected readonly ILanguageService _languageService;
    protected readonly IStoreService _storeService;
    protected readonly IEnumerable<IEntityMigrator> _migrators;
    protected readonly MigrationClearService _clearService;
    protected readonly MigrationLogService _logService;
    protected readonly MigrationRedirectService _redirectService;
    protected readonly MigrationRunService _runService;
    protected readonly MigrationSettingsService _settingsService;
    protected readonly MigrationStagingService _stagingService;
    protected readonly MigrationUndoService _undoService;

    /// <summary>
    /// A failure in any of these steps is rethrown out of the step loop and fails the whole run. A
    /// failure in any other step only sets failedOptionalSteps, and the loop moves on to the next
    /// step.
    /// </summary>
    protected static readonly HashSet<MigrationStepType> _criticalSteps =
    [
        MigrationStepType.Shop,
        MigrationStepType.TaxRuleGroups,
        MigrationStepType.Manufacturers,
        MigrationStepType.Categories,
        MigrationStepType.Attributes,
        MigrationStepType.Products,
        MigrationStepType.CustomerGroups,
        MigrationStepType.Customers,
        MigrationStepType.Orders
    ];

    public MigrationEngine(
        CurrencySettings currencySettings,
        ICurrencyService currencyService,
        ILanguageService languageService,
        IStoreService storeService,
        IEnumerable<IEntityMigrator> migrators,
        MigrationClearService clearService,
        MigrationLogService logService,
        MigrationRedirectService redirectService,
        MigrationRunService runService,
        MigrationSettingsService settingsService,
        MigrationStagingService stagingService,
        MigrationUndoService undoService)
    {
        _currencySettings = currencySettings;
        _currencyService = currencyService;
        _languageService = languageService;
        _storeService = storeService;
        _migrators = migrators;
        _clearService = clearService;
        _logService = logService;
        _redirectService = redirectService;
        _runService = runService;
        _settingsService = settingsService;
        _stagingService = stagingService;
        _undoService = undoService;
    }

    /// <summary>
    /// context.Step is null until the first step starts, so messages logged before then carry no
    /// step type.
    /// </summary>
    protected Task LogAsync(
        MigrationContext context,
        MigrationLogLevel level,
        string message,
        string details = null)
    {
        return _logService.LogAsync(
            context.Settings,
            context.Run.Id,
            context.Step?.StepType,
            level,
            message,
            details);
    }

    /// <summary>
    /// Reads the stored cancel and pause flags before writing, so the save keeps flags set
    /// elsewhere instead of overwriting them with stale in-memory values. It also stamps the
    /// heartbeat time.
    /// </summary>
    protected async Task SaveRunAsync(MigrationRun run)
    {
        (var cancelRequested, var pauseRequested) = await _runService.GetRequestsAsync(run.Id);

        run.CancelRequested = cancelRequested;
        run.PauseRequested = pauseRequested;
        run.HeartbeatUtc = DateTime.UtcNow;

        await _runService.UpdateRunAsync(run);
    }

    /// <summary>
    /// Keeps only the step types the run includes, leaving out Shop, Undo and Clear, and sorts them
    /// by numeric enum value. Shop is then put first whether or not HasStep selected it. For
    /// example, a run with Products and Categories yields Shop followed by those two in enum order.
    /// </summary>
    protected static IList<MigrationStepType> GetStepOrder(MigrationRun run)
    {
        var types = Enum.GetValues<MigrationStepType>()
            .Where(type => type is not MigrationStepType.Shop and not MigrationStepType.Undo and not MigrationStepType.Clear &&
                           MigrationRunService.HasStep(run, type))
            .OrderBy(type => (int)type)
            .ToList();

        types.Insert(0, MigrationStepType.Shop);

        return types;
    }

    protected async Task PrepareContextAsync(MigrationContext context)
    {
        // Falls back to the store with the lowest DisplayOrder when the run's store id matches no
        // store.
        context.TargetStore = await _storeService.GetStoreByIdAsync(context.Run.StoreId) ??
            (await _storeService.GetAllStoresAsync()).OrderBy(store => store.DisplayOrder).FirstOrDefault();
        context.Languages = await _languageService.GetAllLanguagesAsync(true);
        // The default language is the target store's default, else the first published language,
        // else the first language, and it is null only when the list is empty.
        context.DefaultLanguage = context.Languages.FirstOrDefault(language => language.Id == context.TargetStore?.DefaultLanguageId) ??
            context.Languages.FirstOrDefault(language => language.Published) ?? context.Languages.FirstOrDefault();
        context.PrimaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
    }

    /// <summary>
    /// The exception thrown here is caught in RunAsync's step loop, so an unregistered migrator
    /// marks its step Skipped rather than Failed.
    /// </summary>
    protected IEntityMigrator GetMigrator(MigrationStepType stepType)
    {
        return _migrators.FirstOrDefault(migrator => migrator.StepType == stepType)
            ?? throw new MigrationStepSkippedException($"Migrator is not registered for step {stepType}");
    }

    /// <summary>
    /// Rewinds unfinished steps of a resumed run before it starts over, and leaves every other
    /// status as it is.
    /// </summary>
    protected virtual async Task PrepareResumeAsync(MigrationContext context)
    {
        var steps = await _runService.GetStepsAsync(context.Run.Id);

        foreach (var step in steps)
        {
            if (step.Status is not (MigrationStepStatus.CompletedWithErrors or MigrationStepStatus.Failed or MigrationStepStatus.Cancelled))
                continue;

            // A failed or cancelled step with nothing processed has its staging rows deleted and
            // goes back to Pending, so the whole step, extraction included, runs again.
            if (step.Status != MigrationStepStatus.CompletedWithErrors && step.Processed == 0)
            {
                await _stagingService.DeleteStepAsync(context.Run.Id, step.StepType);

                step.Status = MigrationStepStatus.Pending;
                step.Extracted = 0;
                step.ExtractCursor = null;
                step.LastStagingId = 0;
            }
            else
            {
                // Otherwise only the staging rows that failed are reset, and the step resumes at
                // Loading. For example, Failed 5 and Processed 20 with 5 rows reset give Failed 0
                // and Processed 15, and Math.Max keeps either counter from going below zero.
                var reset = await _stagingService.ResetFailedAsync(context.Run.Id, step.StepType);

                step.Failed = Math.Max(0, step.Failed - reset);
                step.Processed = Math.Max(0, step.Processed - reset);
                step.LastStagingId = 0;
                step.Status = MigrationStepStatus.Loading;
            }

            step.LastError = null;
            step.FinishedOnUtc = null;
            await _runService.UpdateStepAsync(step);
        }
    }

    /// <summary>
    /// Writes sample staged rows to the log during a dry run. It fetches ten times the per-entity
    /// sample count across the step, groups the rows by entity type and keeps the first samples of
    /// each group. With a sample count of 3 it reads 30 rows, and an entity type absent from those
    /// 30 gets no log entry.
    /// </summary>
    protected async Task LogSamplesAsync(MigrationContext context)
    {
        var samplesPerEntity = PrestashopMigrationDefaults.DryRunSamples;

        var staged = await _stagingService.GetSamplesAsync(
            context.Run.Id,
            context.Step.StepType,
            take: samplesPerEntity * 10);

        foreach (var group in staged.GroupBy(row => row.EntityType))
        {
            var samples = new JsonArray();

            foreach (var row in group.Take(samplesPerEntity))
            {
                try
                {
                    // A row whose Json does not parse is added as a plain string, so one bad row
                    // does not stop the sampling.
                    samples.Add(JsonNode.Parse(row.Json));
                }
                catch (JsonException)
                {
                    samples.Add(row.Json);
                }
            }

            // The count comes from a separate query, so it reports every staged row of that entity
            // type, not just the fetched ones.
            var count = await _stagingService.CountAsync(context.Run.Id, context.Step.StepType, new[] { group.Key });

            await LogAsync(
                context,
                MigrationLogLevel.Info,
                $"{count} staged {group.Key} row(s), showing {samples.Count} redacted sample(s).",
                samples.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// Runs one step, with the step's status choosing the phases. It first records the step as
    /// current on the run and saves the run, which also refreshes the heartbeat and request flags.
    /// </summary>
    protected async Task RunStepAsync(MigrationContext context, MigrationStep step)
    {
        context.Step = step;
        context.Run.CurrentStepTypeId = step.StepTypeId;
        await SaveRunAsync(context.Run);

        // Finished steps, Cancelled ones included, return without work. RunAsync resets Shop to
        // Pending, and PrepareResumeAsync rewinds failed steps, so they are the ones that run
        // again.
        if (step.Status is MigrationStepStatus.Completed or MigrationStepStatus.CompletedWithErrors or
            MigrationStepStatus.Skipped or MigrationStepStatus.Cancelled)
        {
            return;
        }

        var migrator = GetMigrator(step.StepType);

        // When context.Shop is null the resource check is skipped and the step goes ahead.
        if (context.Shop != null)
        {
            var missing = MigrationSteps.GetRequiredResources(step.StepType, context.Settings)
                .Where(resource => !context.Shop.HasResource(resource))
                .ToList();

            if (missing.Any())
            {
                step.Status = MigrationStepStatus.Skipped;
                step.Message = $"Step skipped. Missing source resource(s): {string.Join(", ", missing)}.";
                step.FinishedOnUtc = DateTime.UtcNow;
                await _runService.UpdateStepAsync(step);
                await LogAsync(context, MigrationLogLevel.Warning, $"{step.StepType} skipped: {step.Message}");
                return;
            }
        }

        // ??= keeps the first start time when a step resumes.
        step.StartedOnUtc ??= DateTime.UtcNow;
        step.LastError = null;
        await _runService.UpdateStepAsync(step);

        // The check before loading reads the status again, so loading runs only if extraction has
        // left the step Extracted or Loading.
        if (step.Status is MigrationStepStatus.Pending or MigrationStepStatus.Extracting)
        {
            await migrator.ExtractAsync(context);
        }

        // A dry run stops every step except Shop after extraction: it logs samples and marks the
        // step Completed without loading.
        if (context.IsDryRun && step.StepType != MigrationStepType.Shop)
        {
            await LogSamplesAsync(context);
            step.Status = MigrationStepStatus.Completed;
            step.Message = $"Dry run extracted {step.Extracted} row(s) without importing.";
            step.FinishedOnUtc = DateTime.UtcNow;
            await _runService.UpdateStepAsync(step);
            return;
        }

        if (step.Status is MigrationStepStatus.Extracted or MigrationStepStatus.Loading)
        {
            await migrator.LoadAsync(context);
        }

        // Post-load runs whenever the step gets this far, even when neither extraction nor loading
        // ran in this call.
        await migrator.PostLoadAsync(context);

        // A final status the migrator set is kept, and otherwise any failed row makes the result
        // CompletedWithErrors.
        if (step.Status is not MigrationStepStatus.Completed and
            not MigrationStepStatus.CompletedWithErrors and
            not MigrationStepStatus.Skipped)
        {
            step.Status = step.Failed > 0
                ? MigrationStepStatus.CompletedWithErrors
                : MigrationStepStatus.Completed;
        }

        step.FinishedOnUtc = DateTime.UtcNow;
        await _runService.UpdateStepAsync(step);

        if (step.StepType != MigrationStepType.Shop && step.Status != MigrationStepStatus.Skipped)
        {
            await LogAsync(
                context,
                step.Failed > 0 ? MigrationLogLevel.Warning : MigrationLogLevel.Info,
                $"{step.StepType}: {step.Extracted} extracted, {step.Succeeded} imported, {step.Updated} updated, {step.Skipped} skipped, {step.Failed} failed.");
        }
    }

    /// <summary>
    /// Builds the indented JSON summary from the steps in storage, the ten most frequent logged
    /// errors and the run fields. The version comes from context.Shop, so a minimal context like
    /// the one CancelAsync builds is enough.
    /// </summary>
    protected async Task<string> BuildSummaryAsync(MigrationContext context)
    {
        var steps = new JsonArray();

        foreach (var step in await _runService.GetStepsAsync(context.Run.Id))
        {
            steps.Add(new JsonObject
            {
                ["type"] = step.StepType.ToString(),
                ["status"] = step.Status.ToString(),
                ["expected"] = step.Expected,
                ["extracted"] = step.Extracted,
                ["processed"] = step.Processed,
                ["imported"] = step.Succeeded,
                ["updated"] = step.Updated,
                ["skipped"] = step.Skipped,
                ["failed"] = step.Failed,
                ["message"] = step.Message,
                ["lastError"] = step.LastError
            });
        }

        var errors = new JsonArray();

        foreach (var (message, count) in await _logService.GetTopErrorsAsync(context.Run.Id, 10))
        {
            errors.Add(new JsonObject
            {
                ["message"] = message,
                ["count"] = count
            });
        }

        var summary = new JsonObject
        {
            ["runId"] = context.Run.Id,
            ["shopUrl"] = context.Run.ShopUrl,
            ["version"] = context.Shop?.Version,
            ["mode"] = context.Run.Mode.ToString(),
            ["status"] = context.Run.Status.ToString(),
            ["startedOnUtc"] = context.Run.StartedOnUtc,
            ["finishedOnUtc"] = context.Run.FinishedOnUtc,
            ["steps"] = steps,
            ["topErrors"] = errors
        };

        // The bag entries are added only when present and of the expected type, and any other
        // value is left out of the summary.
        if (context.Bag.TryGetValue("BackupDateUtc", out var backupDateUtc) && backupDateUtc is DateTime value)
        {
            summary["backupDateUtc"] = value;
        }

        if (context.Bag.TryGetValue("BackupEncodedBytes", out var backupEncodedBytes) && backupEncodedBytes is int encodedBytes)
        {
            summary["backupEncodedBytes"] = encodedBytes;
        }

        return summary.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Cancels a run that nothing executes, as a cancel of an executing run ends: the run and its
    /// unfinished step are marked cancelled and its summary is rebuilt.
    /// </summary>
    /// <param name="runId">The run id.</param>
    public virtual async Task CancelAsync(int runId)
    {
        await _runService.MarkCancelledAsync(runId);

        var run = await _runService.GetRunByIdAsync(runId);
        if (run == null)
            return;

        // No Shop step runs here, so the source version is read back from the earlier summary to
        // keep it in the rebuilt one.
        var version = string.IsNullOrEmpty(run.SummaryJson) ? null : JsonNode.Parse(run.SummaryJson)?["version"]?.GetValue<string>();
        run.SummaryJson = await BuildSummaryAsync(new MigrationContext { Run = run, Shop = new ShopInfo { Version = version } });
        await _runService.UpdateRunAsync(run);
    }

    /// <summary>
    /// Executes or resumes a run. Runs that are Completed or Cancelled are ignored, while Failed,
    /// Paused or Interrupted runs carry on.
    /// </summary>
    public virtual async Task RunAsync(int runId, CancellationToken cancellationToken)
    {
        var run = await _runService.GetRunByIdAsync(runId);

        if (run == null || run.Status is MigrationRunStatus.Completed or MigrationRunStatus.Cancelled)
            return;

        var settings = await _settingsService.LoadAsync(run.StoreId);

        var context = new MigrationContext
        {
            Run = run,
            Settings = MigrationSettingsService.FromOptionsJson(run.OptionsJson, settings),
            CancellationToken = cancellationToken
        };

        // Read before StartedOnUtc is set on the next lines, so it is true only when an earlier
        // execution had already started this run.
        var resumed = run.StartedOnUtc.HasValue;

        run.Status = MigrationRunStatus.Running;
        run.StartedOnUtc ??= DateTime.UtcNow;
        run.FinishedOnUtc = null;
        run.LastError = null;
        run.MachineName = Environment.MachineName;
        // Cleared and saved so the pause request that stopped the last execution does not pause
        // this one at once.
        run.PauseRequested = false;
        await _runService.UpdateRunAsync(run);

        try
        {
            // Undo and clear return from inside the try, so the finally block still stamps the
            // finish time, builds the summary and saves the run. Only undo clears the redirect
            // cache.
            if (run.Mode == MigrationRunMode.Undo)
            {
                await LogAsync(context, MigrationLogLevel.Info, resumed ? "Resuming undo." : "Undoing migration.");
                run.Status = await _undoService.UndoAsync(context) ? MigrationRunStatus.Completed : MigrationRunStatus.Failed;
                await _redirectService.ClearCacheAsync();

                return;
            }

            if (run.Mode == MigrationRunMode.Clear)
            {
                await LogAsync(context, MigrationLogLevel.Info, resumed ? "Resuming destructive clear." : "Clearing target store data.");
                run.Status = await _clearService.ClearAsync(context) ? MigrationRunStatus.Completed : MigrationRunStatus.Failed;

                return;
            }

            await LogAsync(context, 
                MigrationLogLevel.Info,
                resumed ? "Resuming migration." : $"Starting {run.Mode} from {run.ShopUrl}.");

            await PrepareContextAsync(context);

            if (resumed)
            {
                await PrepareResumeAsync(context);
            }

            var order = GetStepOrder(run);

            foreach (var type in order)
            {
                // GetOrCreate reuses a resumed run's stored steps with their counters and cursors,
                // so finished work is not repeated.
                context.Steps[type] = await _runService.GetOrCreateStepAsync(run.Id, type);
            }

            // Shop is forced back to Pending so RunStepAsync never skips it as already finished,
            // and it runs again on every execution, resumes included.
            context.Steps[MigrationStepType.Shop].Status = MigrationStepStatus.Pending;
            var failedOptionalSteps = false;

            foreach (var type in order)
            {
                var step = context.Steps[type];

                try
                {
                    await RunStepAsync(context, step);
                }
                catch (MigrationStepSkippedException exception)
                {
                    step.Status = MigrationStepStatus.Skipped;
                    step.Message = exception.Message;
                    step.FinishedOnUtc = DateTime.UtcNow;
                    await _runService.UpdateStepAsync(step);
                    await LogAsync(context, MigrationLogLevel.Warning, $"{type} skipped: {exception.Message}");
                }
                catch (Exception exception) when (exception is not OperationCanceledException && exception is not MigrationPausedException)
                {
                    step.Status = MigrationStepStatus.Failed;
                    step.LastError = exception.Message;
                    step.Message = null;
                    await _runService.UpdateStepAsync(step);
                    await LogAsync(context, MigrationLogLevel.Error, $"{type} failed: {exception.Message}", exception.ToString());

                    if (_criticalSteps.Contains(type))
                    {
                        // The rethrown exception reaches the outer general catch, which marks the
                        // run Failed with this message.
                        throw;
                    }

                    failedOptionalSteps = true;
                }

                // Once Shop has run or been skipped, each other step gets its Expected count.
                // Steps with no registered migrator are left out so GetMigrator cannot throw here,
                // outside the per-step handlers.
                if (type == MigrationStepType.Shop)
                {
                    foreach (var other in context.Steps.Values.Where(item => item.StepType != MigrationStepType.Shop && _migrators.Any(migrator => migrator.StepType == item.StepType)))
                    {
                        other.Expected = await GetMigrator(other.StepType).CountAsync(context);
                        await _runService.UpdateStepAsync(other);
                    }
                }
            }

            // The statuses are read back from storage, so a step left CompletedWithErrors or
            // Failed marks the run Failed even when no exception reached this point.
            var steps = await _runService.GetStepsAsync(run.Id);
            run.Status = !failedOptionalSteps && !steps.Any(step => step.Status is MigrationStepStatus.CompletedWithErrors or MigrationStepStatus.Failed)
                ? MigrationRunStatus.Completed
                : MigrationRunStatus.Failed;

            await _redirectService.ClearCacheAsync();
        }
        catch (MigrationPausedException)
        {
            // A paused run keeps FinishedOnUtc null, because the finally block stamps it only for
            // other statuses.
            run.Status = MigrationRunStatus.Paused;
            await LogAsync(context, MigrationLogLevel.Info, "Migration paused and will resume on the next cron tick.");

            return;
        }
        catch (OperationCanceledException)
        {
            (var cancelRequested, _) = await _runService.GetRequestsAsync(run.Id);

            if (cancelRequested)
            {
                run.Status = MigrationRunStatus.Cancelled;

                // Marks the step that was running when the cancel arrived as cancelled.
                await _runService.CancelStepAsync(context.Step);

                await LogAsync(context, MigrationLogLevel.Warning, "Migration cancelled.");

                return;
            }

            // Interrupted, like Paused, keeps FinishedOnUtc null, and the run is not Completed or
            // Cancelled, so the next call resumes it.
            run.Status = MigrationRunStatus.Interrupted;
            run.LastError = "The cron timeout was reached. Migration will resume on the next cron tick.";
            await LogAsync(context, MigrationLogLevel.Warning, run.LastError);

            return;

        }
        catch (Exception exception)
        {
            run.Status = MigrationRunStatus.Failed;
            run.LastError = exception.Message;
        }
        finally
        {
            (var cancelRequested, var pauseRequested) = await _runService.GetRequestsAsync(run.Id);

            run.CancelRequested = cancelRequested;
            run.PauseRequested = pauseRequested;

            if (run.Status is not MigrationRunStatus.Paused and not MigrationRunStatus.Interrupted)
                run.FinishedOnUtc = DateTime.UtcNow;

            // Every status except Running gets a summary, and PauseRequested is then cleared
            // whatever value was just read.
            if (run.Status != MigrationRunStatus.Running)
            {
                run.PauseRequested = false;

                try
                {
                    run.SummaryJson = await BuildSummaryAsync(context);
                }
                catch (Exception exception)
                {
                    // If building the summary fails, a small JSON object holding the error message
                    // is stored instead, so the run is still saved.
                    run.SummaryJson = JsonSerializer.Serialize(new Dictionary<string, string>
                    {
                        ["summaryError"] = exception.Message
                    });
                }
            }

            await _runService.UpdateRunAsync(run);
        }
    }
}
