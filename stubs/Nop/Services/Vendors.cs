// Stand-in for nopCommerce (Nop.Services.Vendors): vendors.
using Nop.Core.Domain.Vendors;
using Nop.Data;

namespace Nop.Services.Vendors;

public interface IVendorService
{
    Task<Vendor> GetVendorByIdAsync(int vendorId);
    Task InsertVendorAsync(Vendor vendor);
    Task UpdateVendorAsync(Vendor vendor);
    Task DeleteVendorAsync(Vendor vendor);
}

public class VendorService : IVendorService
{
    private readonly IRepository<Vendor> _vendorRepository;

    public VendorService(IRepository<Vendor> vendorRepository)
    {
        _vendorRepository = vendorRepository;
    }

    public Task<Vendor> GetVendorByIdAsync(int vendorId) => _vendorRepository.GetByIdAsync(vendorId);

    public Task InsertVendorAsync(Vendor vendor) => _vendorRepository.InsertAsync(vendor);

    public Task UpdateVendorAsync(Vendor vendor) => _vendorRepository.UpdateAsync(vendor);

    /// <summary>Marks the vendor deleted.</summary>
    public Task DeleteVendorAsync(Vendor vendor)
    {
        vendor.Deleted = true;
        return _vendorRepository.UpdateAsync(vendor);
    }
}
