using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;

/// <summary>
/// Runs one migration run at a time in the background, in its own service scope.
/// </summary>
public class MigrationJobRunner
{
    #region Fields

    protected readonly IHostApplicationLifetime _applicationLifetime;
    protected readonly IServiceScopeFactory _serviceScopeFactory;
    protected readonly object _lock = new();
    protected CancellationTokenSource _cancellationTokenSource;
    protected Task _task = Task.CompletedTask;

    #endregion

    #region Ctor

    public MigrationJobRunner(IHostApplicationLifetime applicationLifetime, IServiceScopeFactory serviceScopeFactory)
    {
        _applicationLifetime = applicationLifetime;
        _serviceScopeFactory = serviceScopeFactory;
    }

    #endregion

    #region Utilities

    protected virtual async Task ExecuteAsync(int runId, CancellationToken cancellationToken)
    {
        await using var scope = _serviceScopeFactory.CreateAsyncScope();

        try
        {
            await scope.ServiceProvider.GetRequiredService<MigrationEngine>().RunAsync(runId, cancellationToken);
        }
        catch (Exception exception)
        {
            await scope.ServiceProvider.GetRequiredService<ILogger>()
                .ErrorAsync($"{PrestashopMigrationDefaults.SystemName} run {runId} failed: {exception.Message}", exception);
        }
        finally
        {
            lock (_lock)
                CurrentRunId = 0;
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Whether a run is executing in this application.
    /// </summary>
    public virtual Task<bool> IsRunningAsync() => Task.FromResult(!_task.IsCompleted);

    /// <summary>
    /// Whether the run is executing: here, or elsewhere as long as its heartbeat is fresh.
    /// </summary>
    /// <param name="run">The run.</param>
    /// <param name="staleAfter">The time without heartbeat after which a run is stale.</param>
    public virtual async Task<bool> IsExecutingAsync(MigrationRun run, TimeSpan staleAfter)
    {
        if (CurrentRunId == run.Id && await IsRunningAsync())
            return true;

        return run.Status == MigrationRunStatus.Running && !MigrationRunService.IsStale(run, staleAfter);
    }

    /// <summary>
    /// Starts the run in the background unless a run is executing.
    /// </summary>
    /// <param name="runId">The run id.</param>
    /// <returns>Whether the run was started.</returns>
    public virtual Task<bool> TryStartAsync(int runId)
    {
        lock (_lock)
        {
            if (!_task.IsCompleted)
                return Task.FromResult(false);

            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_applicationLifetime.ApplicationStopping);
            CurrentRunId = runId;

            var cancellationToken = _cancellationTokenSource.Token;
            _task = Task.Run(() => ExecuteAsync(runId, cancellationToken));
        }

        return Task.FromResult(true);
    }

    /// <summary>
    /// Stops the run when it executes here, and waits at most the given time for it to end.
    /// </summary>
    /// <param name="run">The run.</param>
    /// <param name="staleAfter">The longest wait.</param>
    public virtual async Task CancelAsync(MigrationRun run, TimeSpan staleAfter)
    {
        Task task;

        lock (_lock)
        {
            if (CurrentRunId != run.Id || _task.IsCompleted)
                return;

            _cancellationTokenSource.Cancel();
            task = _task;
        }

        await Task.WhenAny(task, Task.Delay(staleAfter));
    }

    #endregion

    #region Properties

    /// <summary>
    /// The id of the run executing here, 0 when none.
    /// </summary>
    public int CurrentRunId { get; protected set; }

    #endregion
}
