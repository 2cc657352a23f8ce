// Stand-in for nopCommerce (Nop.Core.Domain.Stores).
namespace Nop.Core.Domain.Stores;

public class Store : BaseEntity
{
    public string Name { get; set; }
    public string Url { get; set; }
    public bool SslEnabled { get; set; }
    public string Hosts { get; set; }
    public int DefaultLanguageId { get; set; }
    public int DisplayOrder { get; set; }
    public bool Deleted { get; set; }
}

public class StoreMapping : BaseEntity
{
    public int EntityId { get; set; }
    public string EntityName { get; set; }
    public int StoreId { get; set; }
}

/// <summary>An entity that can be limited to stores.</summary>
public interface IStoreMappingSupported
{
    bool LimitedToStores { get; set; }
}
