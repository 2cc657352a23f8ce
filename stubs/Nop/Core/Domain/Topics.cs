// Stand-in for nopCommerce (Nop.Core.Domain.Topics).
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Seo;

namespace Nop.Core.Domain.Topics;

/// <summary>
/// Unlike nopCommerce's Topic, it has no Password and does not implement IStoreMappingSupported or
/// IAclSupported.
/// </summary>
public class Topic : BaseEntity, ILocalizedEntity, ISlugSupported
{
    public bool IsPasswordProtected { get; set; }
    public bool SubjectToAcl { get; set; }
    public bool AccessibleWhenStoreClosed { get; set; }
    public DateTime? AvailableStartDateTimeUtc { get; set; }
    public DateTime? AvailableEndDateTimeUtc { get; set; }
    public string SystemName { get; set; }
    public bool IncludeInSitemap { get; set; }
    public string Title { get; set; }
    public string Body { get; set; }
    public bool Published { get; set; }
    public int TopicTemplateId { get; set; }
    public string MetaKeywords { get; set; }
    public string MetaDescription { get; set; }
    public string MetaTitle { get; set; }
    public bool LimitedToStores { get; set; }
    public int DisplayOrder { get; set; }
}

public class TopicTemplate : BaseEntity
{
    public string Name { get; set; }
    public string ViewPath { get; set; }
    public int DisplayOrder { get; set; }
}
