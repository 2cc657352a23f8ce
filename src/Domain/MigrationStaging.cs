using Nop.Core;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;

/// <summary>
/// Parking table for everything read from Prestashop: ubiquitous for audit/retry and it makes
/// "mapping-only" steps easy. Every step reads from here, not from the source shop anymore.
/// </summary>
public class MigrationStaging : BaseEntity
{
    public int RunId { get; set; }
    public int StepTypeId { get; set; }
    public int EntityTypeId { get; set; }

    /// <summary>
    /// Primary id in the source shop (raw string form).
    /// </summary>
    public string PrestashopId { get; set; }

    /// <summary>
    /// FK into the source (feeds e.g. attribute values from attribute groups).
    /// </summary>
    public string ParentId { get; set; }

    /// <summary>
    /// Stable processing order.
    /// </summary>
    public int SortOrder { get; set; }

    public string Json { get; set; }
    public int StatusId { get; set; }
    public int NopEntityId { get; set; }
    public string Error { get; set; }
    public DateTime CreatedOnUtc { get; set; }

    public MigrationStepType StepType
    {
        get => (MigrationStepType)StepTypeId;
        set => StepTypeId = (int)value;
    }

    public PrestashopEntityType EntityType
    {
        get => (PrestashopEntityType)EntityTypeId;
        set => EntityTypeId = (int)value;
    }

    public StagingStatus Status
    {
        get => (StagingStatus)StatusId;
        set => StatusId = (int)value;
    }
}
