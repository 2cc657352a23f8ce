namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;

/// <summary>
/// What loading one staged row did.
/// </summary>
public class LoadResult
{
    /// <summary>
    /// Whether the row was inserted, updated or skipped.
    /// </summary>
    public LoadOutcome Outcome { get; init; }

    /// <summary>
    /// The nopCommerce entity the row was loaded into, 0 when none.
    /// </summary>
    public int NopEntityId { get; init; }

    /// <summary>
    /// Why the row was skipped.
    /// </summary>
    public string Reason { get; init; }

    /// <summary>
    /// A new nopCommerce entity was created.
    /// </summary>
    /// <param name="nopEntityId">The id of the created entity.</param>
    public static LoadResult Inserted(int nopEntityId) => new() { Outcome = LoadOutcome.Inserted, NopEntityId = nopEntityId };

    /// <summary>
    /// An existing nopCommerce entity was updated.
    /// </summary>
    /// <param name="nopEntityId">The id of the updated entity.</param>
    public static LoadResult Updated(int nopEntityId) => new() { Outcome = LoadOutcome.Updated, NopEntityId = nopEntityId };

    /// <summary>
    /// The row was left as it is.
    /// </summary>
    /// <param name="reason">Why the row was skipped.</param>
    /// <param name="nopEntityId">The id of the existing entity, 0 when none.</param>
    public static LoadResult Skipped(string reason = null, int nopEntityId = 0) =>
        new() { Outcome = LoadOutcome.Skipped, Reason = reason, NopEntityId = nopEntityId };
}
