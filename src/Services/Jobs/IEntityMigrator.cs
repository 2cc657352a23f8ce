/*
 * The contract each per-entity migration step implements; every call receives the same
 * MigrationContext, and StepType ties an implementation to one MigrationStepType value.
 */
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;

/// <summary>
/// Per-entity pipeline: ExtractAsync stages source data, LoadAsync promotes staged rows
/// into target entities, PostLoadAsync finishes relational fix-ups.
/// </summary>
public interface IEntityMigrator
{
    MigrationStepType StepType { get; }
    /// <summary>
    /// Lists resource names as plain strings; an empty sequence is allowed by the type.
    /// </summary>
    IEnumerable<string> RequiredResources { get; }

    /// <summary>Optional pre-count of source records. Returns null when unknowable.</summary>
    Task<int?> CountAsync(MigrationContext context);

    /// <summary>Stage source data.</summary>
    Task ExtractAsync(MigrationContext context);

    /// <summary>Promote staged rows into target entities.</summary>
    Task LoadAsync(MigrationContext context);

    /// <summary>Relational fix-ups after all LoadAsync steps complete.</summary>
    Task PostLoadAsync(MigrationContext context);
}

/// <summary>
/// These members have implicit values 0–2, so inserting a member renumbers the ones after it.
/// </summary>
public enum LoadOutcome
{
    Inserted,
    Updated,
    Skipped
}
