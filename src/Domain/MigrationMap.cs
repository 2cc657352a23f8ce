using Nop.Core;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;

/// <summary>
/// Links a Prestashop entity id to the created/found nopCommerce entity and stores hashes so a
/// second run can be incremental. Unique per store.
/// </summary>
public class MigrationMap : BaseEntity
{
    /// <summary>
    /// Gets the nopCommerce entity name of the maps of customer groups (customer roles).
    /// </summary>
    public const string CustomerRoleEntityName = nameof(Nop.Core.Domain.Customers.CustomerRole);

    public int StoreId { get; set; }
    public int EntityTypeId { get; set; }
    public string PrestashopId { get; set; }
    public long PrestashopNumericId { get; set; }
    public string Handle { get; set; }

    /// <summary>
    /// Extensible-enum value (table name of the nopCommerce entity). Never ALTER to enum — use a
    /// string convention for the table name. If new entity types appear, add a constant.
    /// </summary>
    public string NopEntityName { get; set; }
    public int NopEntityId { get; set; }

    /// <summary>
    /// Only for combinations -> ProductAttributeCombination (no own PK). 0 for all other types.
    /// </summary>
    public int ParentNopEntityId { get; set; }

    public bool CreatedByPlugin { get; set; }
    public DateTime? PrestashopUpdatedAtUtc { get; set; }
    public string ContentHash { get; set; }

    /// <summary>
    /// Last time the row was seen again in a run: back-fills the CreatedByRunId in case of the
    /// "attach to existing" branch.
    /// </summary>
    public int RunId { get; set; }

    public int CreatedByRunId { get; set; }
    public string ExtraJson { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }

    public PrestashopEntityType EntityType
    {
        get => (PrestashopEntityType)EntityTypeId;
        set => EntityTypeId = (int)value;
    }
}
