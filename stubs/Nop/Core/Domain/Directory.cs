// Stand-in for nopCommerce (Nop.Core.Domain.Directory).
namespace Nop.Core.Domain.Directory;

public class Country : BaseEntity
{
    public string Name { get; set; }
    public bool AllowsBilling { get; set; }
    public bool AllowsShipping { get; set; }
    public string TwoLetterIsoCode { get; set; }
    public string ThreeLetterIsoCode { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
}

public class Currency : BaseEntity
{
    public string Name { get; set; }
    public string CurrencyCode { get; set; }
    public decimal Rate { get; set; }
    public string DisplayLocale { get; set; }
    public string CustomFormatting { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
    public int RoundingTypeId { get; set; }

    public RoundingType RoundingType
    {
        get => (RoundingType)RoundingTypeId;
        set => RoundingTypeId = (int)value;
    }
}

public class StateProvince : BaseEntity
{
    public int CountryId { get; set; }
    public string Name { get; set; }
    public string Abbreviation { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
}

public class MeasureDimension : BaseEntity
{
    public string Name { get; set; }
    public string SystemKeyword { get; set; }
    public decimal Ratio { get; set; }
    public int DisplayOrder { get; set; }
}

public class MeasureWeight : BaseEntity
{
    public string Name { get; set; }
    public string SystemKeyword { get; set; }
    public decimal Ratio { get; set; }
    public int DisplayOrder { get; set; }
}

public class CurrencySettings : Nop.Core.Configuration.ISettings
{
    public int PrimaryStoreCurrencyId { get; set; }
}

public class MeasureSettings : Nop.Core.Configuration.ISettings
{
    public int BaseDimensionId { get; set; }
    public int BaseWeightId { get; set; }
}

/// <summary>
/// Only the default member exists in this stub. nopCommerce defines further rounding steps.
/// </summary>
public enum RoundingType
{
    Rounding001 = 0
}
