// Stand-in for nopCommerce (Nop.Core.Domain.Vendors).
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Seo;

namespace Nop.Core.Domain.Vendors;

/// <summary>
/// nopCommerce's Vendor also has Email, AdminComment and DisplayOrder, absent here.
/// </summary>
public class Vendor : BaseEntity, ILocalizedEntity, ISlugSupported
{
    public string Name { get; set; }
    public string Description { get; set; }
    public bool Active { get; set; }
    public bool Deleted { get; set; }
    public int AddressId { get; set; }
    public int PictureId { get; set; }
    public int PageSize { get; set; }
    public bool AllowCustomersToSelectPageSize { get; set; }
    public string PageSizeOptions { get; set; }
    public string MetaKeywords { get; set; }
    public string MetaDescription { get; set; }
    public string MetaTitle { get; set; }
}
