using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;

/// <summary>
/// Writes and reads the log lines of the migration runs.
/// </summary>
public class MigrationLogService
{
    #region Fields

    protected readonly IRepository<MigrationLog> _logRepository;

    #endregion

    #region Ctor

    public MigrationLogService(IRepository<MigrationLog> logRepository)
    {
        _logRepository = logRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Writes a log line unless the log mode of the settings leaves out its level.
    /// </summary>
    /// <param name="settings">The settings of the run.</param>
    /// <param name="runId">The run id.</param>
    /// <param name="stepType">The step, if any.</param>
    /// <param name="level">The level.</param>
    /// <param name="message">The message.</param>
    /// <param name="details">Optional details.</param>
    /// <param name="entityType">The PrestaShop entity type the line is about.</param>
    /// <param name="prestashopId">The PrestaShop id the line is about.</param>
    /// <param name="nopEntityId">The nopCommerce entity id the line is about.</param>
    public virtual async Task LogAsync(PrestashopMigrationSettings settings, int runId, MigrationStepType? stepType,
        MigrationLogLevel level, string message, string details = null, PrestashopEntityType? entityType = null,
        string prestashopId = null, int nopEntityId = 0)
    {
        var minimum = settings?.LogMode switch
        {
            MigrationLogMode.WarningsAndErrors => MigrationLogLevel.Warning,
            MigrationLogMode.ErrorsOnly => MigrationLogLevel.Error,
            _ => (MigrationLogLevel?)null
        };
        if (minimum.HasValue && level < minimum.Value)
            return;

        await _logRepository.InsertAsync(new MigrationLog
        {
            RunId = runId,
            StepTypeId = (int?)stepType ?? 0,
            LogLevel = level,
            EntityTypeId = (int?)entityType ?? 0,
            PrestashopId = prestashopId,
            NopEntityId = nopEntityId,
            Message = message,
            Details = details,
            CreatedOnUtc = DateTime.UtcNow
        }, false);
    }

    /// <summary>
    /// Gets the most frequent error messages of a run.
    /// </summary>
    /// <param name="runId">The run id.</param>
    /// <param name="top">The maximum number of messages.</param>
    public virtual async Task<IEnumerable<(string Message, int Count)>> GetTopErrorsAsync(int runId, int top)
    {
        var errorId = (int)MigrationLogLevel.Error;

        var rows = await _logRepository.Table
            .Where(log => log.RunId == runId && log.LogLevelId == errorId)
            .GroupBy(log => log.Message)
            .Select(group => new { Message = group.Key, Count = group.Count() })
            .OrderByDescending(item => item.Count)
            .Take(top)
            .ToListAsync();

        return rows.Select(item => (item.Message, item.Count)).ToList();
    }

    /// <summary>
    /// Gets the latest log lines of a run, newest first.
    /// </summary>
    /// <param name="runId">The run id.</param>
    /// <param name="count">The maximum number of lines.</param>
    public virtual async Task<IList<MigrationLog>> GetLastAsync(int runId, int count) =>
        await _logRepository.Table
            .Where(log => log.RunId == runId)
            .OrderByDescending(log => log.Id)
            .Take(count)
            .ToListAsync();

    /// <summary>
    /// Searches the log lines, newest first.
    /// </summary>
    /// <param name="createdFromUtc">The earliest time, if any.</param>
    /// <param name="createdToUtc">The latest time, if any.</param>
    /// <param name="runId">The run id, if any.</param>
    /// <param name="stepTypeId">The step, if any.</param>
    /// <param name="logLevelId">The level, if any.</param>
    /// <param name="entityTypeId">The PrestaShop entity type, if any.</param>
    /// <param name="searchText">Text of the message or the details, if any.</param>
    /// <param name="pageIndex">The page index.</param>
    /// <param name="pageSize">The page size.</param>
    public virtual async Task<IPagedList<MigrationLog>> SearchAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        int? runId = null, int? stepTypeId = null, int? logLevelId = null, int? entityTypeId = null, string searchText = null,
        int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _logRepository.Table;

        if (createdFromUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc >= createdFromUtc.Value);

        if (createdToUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc <= createdToUtc.Value);

        if (runId.HasValue)
            query = query.Where(log => log.RunId == runId.Value);

        if (stepTypeId.HasValue)
            query = query.Where(log => log.StepTypeId == stepTypeId.Value);

        if (logLevelId.HasValue)
            query = query.Where(log => log.LogLevelId == logLevelId.Value);

        if (entityTypeId.HasValue)
            query = query.Where(log => log.EntityTypeId == entityTypeId.Value);

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var text = searchText.Trim();
            query = query.Where(log => log.Message.Contains(text) || log.Details.Contains(text));
        }

        return await query.OrderByDescending(log => log.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Deletes the log lines written before the given time.
    /// </summary>
    /// <param name="cutoffUtc">The time.</param>
    public virtual Task<int> DeleteOlderThanAsync(DateTime cutoffUtc) =>
        _logRepository.DeleteAsync(log => log.CreatedOnUtc < cutoffUtc);

    /// <summary>
    /// Deletes the log lines of a run.
    /// </summary>
    /// <param name="runId">The run id.</param>
    public virtual Task<int> DeleteByRunAsync(int runId) => _logRepository.DeleteAsync(log => log.RunId == runId);

    #endregion
}
