using Nop.Core;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;

/// <summary>
/// Log entry. nopCommerce's own log table is unusable for 100k rows, hence a dedicated table that
/// can be mass-deleted per run.
/// </summary>
public class MigrationLog : BaseEntity
{
    public int RunId { get; set; }
    public int StepTypeId { get; set; }
    public int LogLevelId { get; set; }
    public int EntityTypeId { get; set; }
    public string PrestashopId { get; set; }
    public int NopEntityId { get; set; }
    public string Message { get; set; }
    public string Details { get; set; }
    public DateTime CreatedOnUtc { get; set; }

    //nopCommerce convention: a convenience property per enum-ID column
    public MigrationLogLevel LogLevel
    {
        get => (MigrationLogLevel)LogLevelId;
        set => LogLevelId = (int)value;
    }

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
}
