// Stand-in for nopCommerce (Nop.Core.Domain.Seo).
namespace Nop.Core.Domain.Seo;

public class UrlRecord : BaseEntity
{
    public int EntityId { get; set; }
    public string EntityName { get; set; }
    public string Slug { get; set; }
    public bool IsActive { get; set; }
    public int LanguageId { get; set; }
}

public class SeoSettings : Nop.Core.Configuration.ISettings
{
    public List<string> ReservedUrlRecordSlugs { get; set; }
}

/// <summary>An entity that has URL slugs.</summary>
public interface ISlugSupported
{
}
