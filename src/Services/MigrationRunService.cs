using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;

/// <summary>
/// Stores migration runs and their steps.
/// </summary>
public class MigrationRunService
{
    #region Fields

    protected readonly IRepository<MigrationRun> _runRepository;
    protected readonly IRepository<MigrationStep> _stepRepository;

    #endregion

    #region Ctor

    public MigrationRunService(IRepository<MigrationRun> runRepository, IRepository<MigrationStep> stepRepository)
    {
        _runRepository = runRepository;
        _stepRepository = stepRepository;
    }

    #endregion

    #region Utilities

    protected static long GetStepBit(MigrationStepType stepType) => 1L << (int)stepType;

    #endregion

    #region Methods

    /// <summary>
    /// Whether the run was started with the step selected.
    /// </summary>
    /// <param name="run">The run.</param>
    /// <param name="stepType">The step.</param>
    public static bool HasStep(MigrationRun run, MigrationStepType stepType) =>
        (run.StepsMask & GetStepBit(stepType)) != 0;

    /// <summary>
    /// Whether the run has not shown a sign of life for longer than the given time.
    /// </summary>
    /// <param name="run">The run.</param>
    /// <param name="staleAfter">The time without heartbeat after which a run is stale.</param>
    public static bool IsStale(MigrationRun run, TimeSpan staleAfter) =>
        (run.HeartbeatUtc ?? run.StartedOnUtc ?? run.UpdatedOnUtc) < DateTime.UtcNow - staleAfter;

    /// <summary>
    /// Whether the run has ended.
    /// </summary>
    /// <param name="run">The run.</param>
    public static bool IsFinal(MigrationRun run) =>
        run.Status is MigrationRunStatus.Completed or MigrationRunStatus.CompletedWithErrors
            or MigrationRunStatus.Failed or MigrationRunStatus.Cancelled;

    /// <summary>
    /// Creates a run in the Created status.
    /// </summary>
    /// <param name="storeId">The target store.</param>
    /// <param name="shopUrl">The PrestaShop URL.</param>
    /// <param name="mode">The run mode.</param>
    /// <param name="steps">The selected steps.</param>
    /// <param name="optionsJson">The settings of the run as JSON.</param>
    /// <param name="customerId">The customer who started the run.</param>
    public virtual async Task<MigrationRun> CreateRunAsync(int storeId, string shopUrl, MigrationRunMode mode,
        IEnumerable<MigrationStepType> steps, string optionsJson, int customerId)
    {
        var now = DateTime.UtcNow;
        var run = new MigrationRun
        {
            StoreId = storeId,
            ShopUrl = shopUrl,
            Mode = mode,
            Status = MigrationRunStatus.Created,
            StepsMask = steps.Aggregate(0L, (mask, step) => mask | GetStepBit(step)),
            OptionsJson = optionsJson,
            StartedByCustomerId = customerId,
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };

        await _runRepository.InsertAsync(run, false);

        return run;
    }

    /// <summary>
    /// Gets a run by id.
    /// </summary>
    /// <param name="runId">The run id.</param>
    public virtual Task<MigrationRun> GetRunByIdAsync(int runId) => _runRepository.GetByIdAsync(runId);

    /// <summary>
    /// Saves a run.
    /// </summary>
    /// <param name="run">The run.</param>
    public virtual async Task UpdateRunAsync(MigrationRun run)
    {
        run.UpdatedOnUtc = DateTime.UtcNow;
        await _runRepository.UpdateAsync(run, false);
    }

    /// <summary>
    /// Deletes a run and its steps.
    /// </summary>
    /// <param name="run">The run.</param>
    public virtual async Task DeleteRunAsync(MigrationRun run)
    {
        var runId = run.Id;
        await _stepRepository.DeleteAsync(step => step.RunId == runId);
        await _runRepository.DeleteAsync(run, false);
    }

    /// <summary>
    /// Gets the latest run of a store, or null.
    /// </summary>
    /// <param name="storeId">The store.</param>
    public virtual async Task<MigrationRun> GetLatestRunAsync(int storeId) =>
        await _runRepository.Table
            .Where(run => run.StoreId == storeId)
            .OrderByDescending(run => run.Id)
            .FirstOrDefaultAsync();

    /// <summary>
    /// Gets the runs in a status.
    /// </summary>
    /// <param name="status">The status.</param>
    public virtual async Task<IList<MigrationRun>> GetRunsByStatusAsync(MigrationRunStatus status)
    {
        var statusId = (int)status;

        return await _runRepository.Table
            .Where(run => run.StatusId == statusId)
            .OrderBy(run => run.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the runs that finished before the given time.
    /// </summary>
    /// <param name="cutoffUtc">The time.</param>
    public virtual async Task<IList<MigrationRun>> GetFinishedRunsAsync(DateTime cutoffUtc) =>
        await _runRepository.Table
            .Where(run => run.FinishedOnUtc != null && run.FinishedOnUtc < cutoffUtc)
            .OrderBy(run => run.Id)
            .ToListAsync();

    /// <summary>
    /// Searches runs, newest first.
    /// </summary>
    /// <param name="storeId">An optional store filter.</param>
    /// <param name="pageIndex">The zero-based page index.</param>
    /// <param name="pageSize">The page size.</param>
    public virtual async Task<IPagedList<MigrationRun>> SearchRunsAsync(int? storeId, int pageIndex, int pageSize)
    {
        var query = _runRepository.Table;

        if (storeId.HasValue)
            query = query.Where(run => run.StoreId == storeId.Value);

        return await query
            .OrderByDescending(run => run.Id)
            .ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Reads the cancel and pause requests of a run from the database.
    /// </summary>
    /// <param name="runId">The run id.</param>
    public virtual async Task<(bool cancel, bool pause)> GetRequestsAsync(int runId)
    {
        var run = await _runRepository.GetByIdAsync(runId);

        return (run?.CancelRequested ?? false, run?.PauseRequested ?? false);
    }

    /// <summary>
    /// Stores the cancel and pause requests of a run.
    /// </summary>
    /// <param name="runId">The run id.</param>
    /// <param name="pause">Whether a pause is requested.</param>
    /// <param name="cancel">Whether a cancellation is requested.</param>
    public virtual async Task SetRequestsAsync(int runId, bool pause = false, bool cancel = false)
    {
        var run = await _runRepository.GetByIdAsync(runId);
        if (run == null)
            return;

        run.PauseRequested = pause;
        run.CancelRequested = cancel;
        await UpdateRunAsync(run);
    }

    /// <summary>
    /// Marks a run that nothing executes as cancelled, and its unfinished current step.
    /// </summary>
    /// <param name="runId">The run id.</param>
    public virtual async Task MarkCancelledAsync(int runId)
    {
        var run = await _runRepository.GetByIdAsync(runId);
        if (run == null)
            return;

        await CancelStepAsync((await GetStepsAsync(runId)).FirstOrDefault(item => item.StepTypeId == run.CurrentStepTypeId));

        run.Status = MigrationRunStatus.Cancelled;
        run.CancelRequested = false;
        run.PauseRequested = false;
        run.FinishedOnUtc = DateTime.UtcNow;
        await UpdateRunAsync(run);
    }

    /// <summary>
    /// Marks a step that has not ended as cancelled.
    /// </summary>
    /// <param name="step">The step, if any.</param>
    public virtual async Task CancelStepAsync(MigrationStep step)
    {
        if (step == null || step.Status is MigrationStepStatus.Completed or MigrationStepStatus.CompletedWithErrors or MigrationStepStatus.Skipped)
            return;

        step.Status = MigrationStepStatus.Cancelled;
        await UpdateStepAsync(step);
    }

    /// <summary>
    /// Cancels the import runs of a store that could still be resumed, so that an undo is not followed
    /// by a resumed import.
    /// </summary>
    /// <param name="undoRunId">The import run being undone, or 0 for every run of the store.</param>
    /// <param name="storeId">The store.</param>
    /// <returns>The ids of the cancelled runs.</returns>
    public virtual async Task<IEnumerable<int>> CancelResumableImportsAsync(int undoRunId, int storeId)
    {
        var importModeId = (int)MigrationRunMode.Import;
        var completedId = (int)MigrationRunStatus.Completed;
        var cancelledId = (int)MigrationRunStatus.Cancelled;

        var runs = await _runRepository.Table
            .Where(run => run.StoreId == storeId && run.ModeId == importModeId &&
                run.StatusId != completedId && run.StatusId != cancelledId &&
                (undoRunId <= 0 || run.Id == undoRunId))
            .ToListAsync();

        foreach (var run in runs)
            await MarkCancelledAsync(run.Id);

        return runs.Select(run => run.Id).ToList();
    }

    /// <summary>
    /// Gets the steps of a run in step order.
    /// </summary>
    /// <param name="runId">The run id.</param>
    public virtual async Task<IList<MigrationStep>> GetStepsAsync(int runId) =>
        await _stepRepository.Table
            .Where(step => step.RunId == runId)
            .OrderBy(step => step.StepTypeId)
            .ToListAsync();

    /// <summary>
    /// Gets the step of a run, creating it in the Pending status when missing.
    /// </summary>
    /// <param name="runId">The run id.</param>
    /// <param name="stepType">The step.</param>
    public virtual async Task<MigrationStep> GetOrCreateStepAsync(int runId, MigrationStepType stepType)
    {
        var stepTypeId = (int)stepType;
        var step = await _stepRepository.Table
            .FirstOrDefaultAsync(item => item.RunId == runId && item.StepTypeId == stepTypeId);

        if (step != null)
            return step;

        step = new MigrationStep
        {
            RunId = runId,
            StepType = stepType,
            Status = MigrationStepStatus.Pending
        };
        await _stepRepository.InsertAsync(step, false);

        return step;
    }

    /// <summary>
    /// Saves a step.
    /// </summary>
    /// <param name="step">The step.</param>
    public virtual Task UpdateStepAsync(MigrationStep step) => _stepRepository.UpdateAsync(step, false);

    #endregion
}
