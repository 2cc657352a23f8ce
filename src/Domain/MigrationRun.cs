/*
 * Stores one migration run as a database row. Enum-like values are persisted as integer ids, and
 * the typed Status and Mode properties cast to and from those ids on every access. Because the
 * typed properties hold no state of their own, setting either one simply overwrites the backing
 * integer column.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;

/// <summary>
/// One wizard run.
/// </summary>
public class MigrationRun : BaseEntity
{
    public int StoreId { get; set; }
    public string ShopUrl { get; set; }
    public int StatusId { get; set; }
    public int ModeId { get; set; }

    /// <summary>
    /// Bit i = MigrationStepType id i.
    /// </summary>
    public long StepsMask { get; set; }

    public string OptionsJson { get; set; }

    /// <summary>
    /// MigrationStepType id of the step that is currently running.
    /// </summary>
    public int CurrentStepTypeId { get; set; }

    public bool CancelRequested { get; set; }
    public bool PauseRequested { get; set; }
    /// <summary>
    /// These are nullable, so a run that has not started or finished yet has no value here rather
    /// than a default date.
    /// </summary>
    public DateTime? StartedOnUtc { get; set; }
    public DateTime? FinishedOnUtc { get; set; }
    public DateTime? HeartbeatUtc { get; set; }
    public string LastError { get; set; }
    public string SummaryJson { get; set; }
    public int StartedByCustomerId { get; set; }
    public string MachineName { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>
    /// The cast is unchecked, so a StatusId with no matching enum member yields an undefined
    /// MigrationRunStatus value rather than throwing.
    /// </summary>
    public MigrationRunStatus Status
    {
        get => (MigrationRunStatus)StatusId;
        set => StatusId = (int)value;
    }

    public MigrationRunMode Mode
    {
        get => (MigrationRunMode)ModeId;
        set => ModeId = (int)value;
    }
}
