// Stand-in for nopCommerce (Nop.Core.Domain.Configuration).
namespace Nop.Core.Domain.Configuration;

/// <summary>One stored setting value.</summary>
public class Setting : BaseEntity
{
    public string Name { get; set; }
    public string Value { get; set; }
    public int StoreId { get; set; }
}
