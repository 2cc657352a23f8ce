// Stand-in for nopCommerce (Nop.Core.Domain.Tax).
namespace Nop.Core.Domain.Tax;

public class TaxCategory : BaseEntity
{
    public string Name { get; set; }
    public int DisplayOrder { get; set; }
}

public class TaxSettings : Nop.Core.Configuration.ISettings
{
    public bool PricesIncludeTax { get; set; }
}

public enum TaxDisplayType
{
    IncludingTax = 0,
    ExcludingTax = 10
}

/// <summary>
/// nopCommerce also defines Empty, Valid and Invalid.
/// </summary>
public enum VatNumberStatus
{
    Unknown = 0
}
