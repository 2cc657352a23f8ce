using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;

/// <summary>
/// Stores the rows read from PrestaShop until the steps load them.
/// </summary>
public class MigrationStagingService
{
    #region Fields

    protected readonly IRepository<MigrationStaging> _stagingRepository;

    #endregion

    #region Ctor

    public MigrationStagingService(IRepository<MigrationStaging> stagingRepository)
    {
        _stagingRepository = stagingRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Inserts staged rows.
    /// </summary>
    /// <param name="rows">The rows.</param>
    public virtual Task InsertBatchAsync(IList<MigrationStaging> rows) => _stagingRepository.InsertAsync(rows, false);

    /// <summary>
    /// Saves staged rows.
    /// </summary>
    /// <param name="rows">The rows.</param>
    public virtual Task UpdateBatchAsync(IList<MigrationStaging> rows) => _stagingRepository.UpdateAsync(rows, false);

    /// <summary>
    /// Deletes the staged rows of one step of a run.
    /// </summary>
    /// <param name="runId">The run id.</param>
    /// <param name="stepType">The step.</param>
    public virtual Task<int> DeleteStepAsync(int runId, MigrationStepType stepType)
    {
        var stepTypeId = (int)stepType;

        return _stagingRepository.DeleteAsync(row => row.RunId == runId && row.StepTypeId == stepTypeId);
    }

    /// <summary>
    /// Deletes the staged rows of a run.
    /// </summary>
    /// <param name="runId">The run id.</param>
    /// <returns>The number of deleted rows.</returns>
    public virtual Task<int> DeleteByRunAsync(int runId) => _stagingRepository.DeleteAsync(row => row.RunId == runId);

    /// <summary>
    /// Sets the failed rows of a step back to pending, so that a resumed run loads them again.
    /// </summary>
    /// <param name="runId">The run id.</param>
    /// <param name="stepType">The step.</param>
    /// <returns>The number of reset rows.</returns>
    public virtual async Task<int> ResetFailedAsync(int runId, MigrationStepType stepType)
    {
        var stepTypeId = (int)stepType;
        var failedId = (int)StagingStatus.Failed;

        var rows = await _stagingRepository.Table
            .Where(row => row.RunId == runId && row.StepTypeId == stepTypeId && row.StatusId == failedId)
            .ToListAsync();

        foreach (var row in rows)
        {
            row.Status = StagingStatus.Pending;
            row.Error = null;
        }

        await _stagingRepository.UpdateAsync(rows, false);

        return rows.Count;
    }

    /// <summary>
    /// Gets the first staged rows of a step.
    /// </summary>
    /// <param name="runId">The run id.</param>
    /// <param name="stepType">The step.</param>
    /// <param name="take">The maximum number of rows.</param>
    public virtual async Task<IList<MigrationStaging>> GetSamplesAsync(int runId, MigrationStepType stepType, int take)
    {
        var stepTypeId = (int)stepType;

        return await _stagingRepository.Table
            .Where(row => row.RunId == runId && row.StepTypeId == stepTypeId)
            .OrderBy(row => row.Id)
            .Take(take)
            .ToListAsync();
    }

    /// <summary>
    /// Counts the staged rows of a run.
    /// </summary>
    /// <param name="runId">The run id.</param>
    public virtual Task<int> CountAsync(int runId) => _stagingRepository.Table.CountAsync(row => row.RunId == runId);

    /// <summary>
    /// Counts the staged rows of some entity types of one step of a run.
    /// </summary>
    /// <param name="runId">The run id.</param>
    /// <param name="stepType">The step.</param>
    /// <param name="entityTypes">The entity types.</param>
    public virtual Task<int> CountAsync(int runId, MigrationStepType stepType, PrestashopEntityType[] entityTypes)
    {
        var stepTypeId = (int)stepType;
        var entityTypeIds = entityTypes.Select(type => (int)type).ToArray();

        return _stagingRepository.Table.CountAsync(row =>
            row.RunId == runId && row.StepTypeId == stepTypeId && entityTypeIds.Contains(row.EntityTypeId));
    }

    /// <summary>
    /// Gets the next staged rows of some entity types of one step, by keyset on the row id.
    /// </summary>
    /// <param name="runId">The run id.</param>
    /// <param name="stepType">The step.</param>
    /// <param name="entityTypes">The entity types.</param>
    /// <param name="afterId">Rows with a greater id are returned.</param>
    /// <param name="take">The maximum number of rows.</param>
    public virtual async Task<IList<MigrationStaging>> GetBatchAsync(int runId, MigrationStepType stepType,
        PrestashopEntityType[] entityTypes, int afterId, int take)
    {
        var stepTypeId = (int)stepType;
        var entityTypeIds = entityTypes.Select(type => (int)type).ToArray();

        return await _stagingRepository.Table
            .Where(row => row.RunId == runId && row.StepTypeId == stepTypeId &&
                entityTypeIds.Contains(row.EntityTypeId) && row.Id > afterId)
            .OrderBy(row => row.Id)
            .Take(take)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the staged rows of a run whose parent is one of the given rows.
    /// </summary>
    /// <param name="runId">The run id.</param>
    /// <param name="parentIds">The staged ids of the parents.</param>
    /// <param name="entityType">An optional entity type filter.</param>
    public virtual async Task<IList<MigrationStaging>> GetChildrenAsync(int runId, IList<string> parentIds,
        PrestashopEntityType? entityType = null)
    {
        var result = new List<MigrationStaging>();
        var entityTypeId = (int?)entityType;

        foreach (var chunk in parentIds.Where(id => !string.IsNullOrEmpty(id)).Distinct().Chunk(PrestashopMigrationDefaults.SqlInChunk))
        {
            var query = _stagingRepository.Table
                .Where(row => row.RunId == runId && chunk.Contains(row.ParentId));

            if (entityTypeId.HasValue)
                query = query.Where(row => row.EntityTypeId == entityTypeId.Value);

            result.AddRange(await query.OrderBy(row => row.Id).ToListAsync());
        }

        return result;
    }

    #endregion
}
