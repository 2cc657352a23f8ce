using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;

/// <summary>
/// Deletes what the plugin created in the target store.
/// </summary>
public class MigrationClearService
{
    #region Fields

    protected readonly MigrationUndoService _undoService;

    #endregion

    #region Ctor

    public MigrationClearService(MigrationUndoService undoService)
    {
        _undoService = undoService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Undoes every import run of the target store: a clear run carries no undo run id in its options,
    /// so the undo walks all map rows of the store, and deletes what they created for good.
    /// </summary>
    /// <param name="context">The context of the clear run.</param>
    /// <returns>Whether everything was cleared without errors.</returns>
    public virtual Task<bool> ClearAsync(MigrationContext context) => _undoService.UndoAsync(context);

    #endregion
}
