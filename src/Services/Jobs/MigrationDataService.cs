using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;

/// <summary>
/// Reads and inserts entities of any type through their repositories.
/// </summary>
public class MigrationDataService
{
    #region Fields

    protected readonly IServiceProvider _serviceProvider;

    #endregion

    #region Ctor

    public MigrationDataService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the entity with the lowest id, or null when there is none.
    /// </summary>
    public virtual async Task<T> GetFirstAsync<T>() where T : BaseEntity =>
        await _serviceProvider.GetRequiredService<IRepository<T>>().Table
            .OrderBy(entity => entity.Id)
            .FirstOrDefaultAsync();

    /// <summary>
    /// Inserts an entity.
    /// </summary>
    /// <param name="entity">The entity.</param>
    /// <returns>The inserted entity.</returns>
    public virtual async Task<T> InsertEntityAsync<T>(T entity) where T : BaseEntity
    {
        await _serviceProvider.GetRequiredService<IRepository<T>>().InsertAsync(entity, false);

        return entity;
    }

    #endregion
}
