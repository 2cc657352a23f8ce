// Stand-in for nopCommerce (Nop.Core.Domain.Vendors).
namespace Nop.Core.Domain.Vendors;

public class Vendor : BaseEntity
{
    public bool Deleted { get; set; }
    public int AddressId { get; set; }
}
