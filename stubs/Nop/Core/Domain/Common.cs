// Stand-in for nopCommerce (Nop.Core.Domain.Common).
namespace Nop.Core.Domain.Common;

/// <summary>A key/value attached to any entity.</summary>
public class GenericAttribute : BaseEntity
{
    public int EntityId { get; set; }
    public string KeyGroup { get; set; }
    public string Key { get; set; }
    public string Value { get; set; }
    public int StoreId { get; set; }
    public DateTime? CreatedOrUpdatedDateUTC { get; set; }
}
