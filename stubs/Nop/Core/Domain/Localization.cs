// Stand-in for nopCommerce (Nop.Core.Domain.Localization).
namespace Nop.Core.Domain.Localization;

public class Language : BaseEntity
{
    public string Name { get; set; }
    public string LanguageCulture { get; set; }
    public string UniqueSeoCode { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
    public bool LimitedToStores { get; set; }
    public int DefaultCurrencyId { get; set; }
}

public class LocaleStringResource : BaseEntity
{
    public int LanguageId { get; set; }
    public string ResourceName { get; set; }
    public string ResourceValue { get; set; }
}

public class LocalizedProperty : BaseEntity
{
    public int EntityId { get; set; }
    public int LanguageId { get; set; }
    public string LocaleKeyGroup { get; set; }
    public string LocaleKey { get; set; }
    public string LocaleValue { get; set; }
}

public class LocalizationSettings : Nop.Core.Configuration.ISettings
{
    public bool SeoFriendlyUrlsForLanguagesEnabled { get; set; }
}

/// <summary>An entity that has localized properties.</summary>
public interface ILocalizedEntity
{
}
