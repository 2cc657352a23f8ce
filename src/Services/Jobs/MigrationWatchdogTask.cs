/*
 * A scheduled task that does nothing unless the plugin is installed. It loads the settings for
 * store 0 and runs three housekeeping steps in order. First it marks stale running runs as
 * interrupted and may restart one of them. Then it sends pending password recovery messages in a
 * bounded batch. Last it deletes old logs and staging rows. Each step has its own try/catch that
 * writes to the platform logger, so a failure in one step still lets the later steps run.
 */
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;

public class MigrationWatchdogTask : IScheduleTask
{
    protected readonly ILogger _logger;
    protected readonly IPluginService _pluginService;
    protected readonly MigrationJobRunner _jobRunner;
    protected readonly MigrationLogService _logService;
    protected readonly MigrationRunService _runService;
    protected readonly MigrationSettingsService _settingsService;
    protected readonly MigrationStagingService _stagingService;
    protected readonly PasswordRecoveryService _passwordRecoveryService;

    public MigrationWatchdogTask(
        ILogger logger,
        IPluginService pluginService,
        MigrationJobRunner jobRunner,
        MigrationLogService logService,
        MigrationRunService runService,
        MigrationSettingsService settingsService,
        MigrationStagingService stagingService,
        PasswordRecoveryService passwordRecoveryService)
    {
        _logger = logger;
        _pluginService = pluginService;
        _jobRunner = jobRunner;
        _logService = logService;
        _runService = runService;
        _settingsService = settingsService;
        _stagingService = stagingService;
        _passwordRecoveryService = passwordRecoveryService;
    }

    protected async Task ResumeInterruptedRunsAsync(PrestashopMigrationSettings settings)
    {
        var jobRunning = await _jobRunner.IsRunningAsync();
        // The stale threshold is held between 1 and 60 minutes. A setting of 0 becomes 1 minute,
        // and 120 becomes 60.
        var staleAfter = TimeSpan.FromMinutes(Math.Clamp(settings.StaleAfterMinutes, 1, 60));

        foreach (var run in await _runService.GetRunsByStatusAsync(MigrationRunStatus.Running))
        {
            // A run is left alone while it is not yet stale or while the job runner is executing
            // it right now.
            if (!MigrationRunService.IsStale(run, staleAfter) || _jobRunner.CurrentRunId == run.Id)
                continue;

            // The runner reports busy but gives no run id (0). The run it serves is then unknown,
            // so no stale run is marked interrupted while this holds.
            if (jobRunning && _jobRunner.CurrentRunId == 0)
                continue;

            // The status is saved before the warning is logged. The log entry uses the step the
            // run had reached.
            run.Status = MigrationRunStatus.Interrupted;
            run.LastError = "The migration worker stopped responding and was marked as interrupted.";
            await _runService.UpdateRunAsync(run);

            await _logService.LogAsync(
                settings,
                run.Id,
                (MigrationStepType)run.CurrentStepTypeId,
                MigrationLogLevel.Warning,
                run.LastError);
        }

        // Restarting happens only when auto-resume is on and the runner was idle when the task
        // began.
        if (!settings.AutoResumeAfterRestart || jobRunning)
            return;

        foreach (var run in await _runService.GetRunsByStatusAsync(MigrationRunStatus.Interrupted))
        {
            // Each run is checked against its own store's settings, and runs of disabled stores
            // are skipped.
            var currentSettings = await _settingsService.LoadAsync(run.StoreId);
            if (!currentSettings.Enabled)
                continue;

            // If the start is refused, the next interrupted run is tried.
            if (!await _jobRunner.TryStartAsync(run.Id))
                continue;

            await _logService.LogAsync(
                settings,
                run.Id,
                null,
                MigrationLogLevel.Info,
                "The interrupted Prestashop migration run was restarted by the scheduler watchdog.");
            // At most one run is restarted per execution; the loop stops after the first
            // successful start.
            break;
        }
    }

    protected async Task DeleteOldDataAsync(PrestashopMigrationSettings settings)
    {
        // A retention of zero days or less skips log deletion.
        if (settings.LogRetentionDays > 0)
        {
            await _logService.DeleteOlderThanAsync(DateTime.UtcNow.AddDays(-settings.LogRetentionDays));
        }

        if (settings.StagingRetentionDays <= 0)
            return;

        // With StagingRetentionDays = 30, the cutoff is now minus 30 days. Staging rows are
        // removed only for runs that GetFinishedRunsAsync returns for that cutoff and that still
        // have rows.
        var cutoff = DateTime.UtcNow.AddDays(-settings.StagingRetentionDays);
        var runs = await _runService.GetFinishedRunsAsync(cutoff);

        foreach (var run in runs)
        {
            var stagedRows = await _stagingService.CountAsync(run.Id);
            if (stagedRows <= 0)
                continue;

            await _stagingService.DeleteByRunAsync(run.Id);
        }
    }

    public async Task ExecuteAsync()
    {
        // The task returns at once when the descriptor is null or the plugin is not installed.
        var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(
            PrestashopMigrationDefaults.SystemName,
            LoadPluginsMode.InstalledOnly);
        if (descriptor?.Installed != true)
            return;

        // The settings of store 0 serve every step, including the log calls made for runs from
        // other stores.
        var settings = await _settingsService.LoadAsync(0);

        try
        {
            await ResumeInterruptedRunsAsync(settings);
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync(PrestashopMigrationDefaults.SystemName + " watchdog failed: " + exception.Message, exception);
        }

        try
        {
            // The batch size is held between 1 and 10000, so a setting of 0 still sends one
            // message.
            await _passwordRecoveryService.SendPendingAsync(Math.Clamp(settings.PasswordRecoveryBatchSize, 1, 10000));
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync(PrestashopMigrationDefaults.SystemName + " password recovery failed: " + exception.Message, exception);
        }

        try
        {
            await DeleteOldDataAsync(settings);
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync(PrestashopMigrationDefaults.SystemName + " cleanup failed: " + exception.Message, exception);
        }
    }
}
