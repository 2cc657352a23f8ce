// Stand-in for nopCommerce (Nop.Core.Domain.Messages).
namespace Nop.Core.Domain.Messages;

public class NewsLetterSubscription : BaseEntity
{
    public Guid NewsLetterSubscriptionGuid { get; set; }
    public string Email { get; set; }
    public bool Active { get; set; }
    public int StoreId { get; set; }
    public int TypeId { get; set; }
    public int LanguageId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

/// <summary>A newsletter a customer can subscribe to.</summary>
public class NewsLetterSubscriptionType : BaseEntity
{
    public string Name { get; set; }
    public int DisplayOrder { get; set; }
    public bool LimitedToStores { get; set; }
}

/// <summary>An email waiting to be sent.</summary>
public class QueuedEmail : BaseEntity
{
    public string To { get; set; }
    public string ToName { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? SentOnUtc { get; set; }
}
