/*
 * Persists the progress of one step within one run, with integer counters and optional timestamps.
 * Like the run entity, status and step type are stored as integer ids and exposed through casting
 * properties.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;

/// <summary>
/// State of one step within one run.
/// </summary>
public class MigrationStep : BaseEntity
{
    public int RunId { get; set; }
    public int StepTypeId { get; set; }
    public int StatusId { get; set; }

    /// <summary>
    /// null if unknown -> "X processed" instead of a percentage.
    /// </summary>
    public int? Expected { get; set; }

    /// <summary>
    /// These counters default to 0 on a new instance. When Expected is null, they are shown as an
    /// absolute count instead of a percentage.
    /// </summary>
    public int Extracted { get; set; }
    public int Processed { get; set; }
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    public int Skipped { get; set; }
    public int Updated { get; set; }
    public int LastStagingId { get; set; }
    public string ExtractCursor { get; set; }
    public DateTime? StartedOnUtc { get; set; }
    public DateTime? FinishedOnUtc { get; set; }
    public string LastError { get; set; }
    public string Message { get; set; }

    /// <summary>
    /// This is an unchecked cast both ways; assigning StepType writes straight into StepTypeId.
    /// </summary>
    public MigrationStepType StepType
    {
        get => (MigrationStepType)StepTypeId;
        set => StepTypeId = (int)value;
    }

    public MigrationStepStatus Status
    {
        get => (MigrationStepStatus)StatusId;
        set => StatusId = (int)value;
    }
}
