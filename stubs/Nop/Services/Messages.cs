// Stand-in for nopCommerce (Nop.Services.Messages): newsletter subscriptions and queued emails
// (queued emails are stored, not sent).
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Messages;

public interface INewsLetterSubscriptionService
{
    Task<IList<NewsLetterSubscription>> GetNewsLetterSubscriptionsByEmailAsync(string email, int storeId = 0, int? subscriptionTypeId = null);
    Task InsertNewsLetterSubscriptionAsync(NewsLetterSubscription newsLetterSubscription, bool publishSubscriptionEvents = true);
    Task UpdateNewsLetterSubscriptionAsync(NewsLetterSubscription newsLetterSubscription, bool publishSubscriptionEvents = true);
}

public class NewsLetterSubscriptionService : INewsLetterSubscriptionService
{
    private readonly IRepository<NewsLetterSubscription> _subscriptionRepository;

    public NewsLetterSubscriptionService(IRepository<NewsLetterSubscription> subscriptionRepository)
    {
        _subscriptionRepository = subscriptionRepository;
    }

    public async Task<IList<NewsLetterSubscription>> GetNewsLetterSubscriptionsByEmailAsync(string email, int storeId = 0, int? subscriptionTypeId = null)
    {
        if (string.IsNullOrWhiteSpace(email))
            return new List<NewsLetterSubscription>();
        var normalized = email.Trim().ToLowerInvariant();
        return await _subscriptionRepository.Table
            .Where(s => s.Email.ToLower() == normalized && (storeId == 0 || s.StoreId == storeId)
                && (!subscriptionTypeId.HasValue || s.TypeId == subscriptionTypeId.Value))
            .OrderBy(s => s.Id).ToListAsync();
    }

    /// <summary>
    /// The publishSubscriptionEvents flag is ignored in this stub, unlike nopCommerce, which then
    /// publishes a subscribe event and also checks the email, where this stub stores it as given.
    /// </summary>
    public Task InsertNewsLetterSubscriptionAsync(NewsLetterSubscription newsLetterSubscription, bool publishSubscriptionEvents = true) =>
        _subscriptionRepository.InsertAsync(newsLetterSubscription);

    public Task UpdateNewsLetterSubscriptionAsync(NewsLetterSubscription newsLetterSubscription, bool publishSubscriptionEvents = true) =>
        _subscriptionRepository.UpdateAsync(newsLetterSubscription);
}

public interface INewsLetterSubscriptionTypeService
{
    Task<IList<NewsLetterSubscriptionType>> GetAllNewsLetterSubscriptionTypesAsync(int storeId = 0);
}

public class NewsLetterSubscriptionTypeService : INewsLetterSubscriptionTypeService
{
    private readonly IRepository<NewsLetterSubscriptionType> _subscriptionTypeRepository;
    private readonly IRepository<StoreMapping> _storeMappingRepository;

    public NewsLetterSubscriptionTypeService(IRepository<NewsLetterSubscriptionType> subscriptionTypeRepository, IRepository<StoreMapping> storeMappingRepository)
    {
        _subscriptionTypeRepository = subscriptionTypeRepository;
        _storeMappingRepository = storeMappingRepository;
    }

    /// <summary>Types of the store (those not limited to stores, or mapped to it), by display order.</summary>
    public async Task<IList<NewsLetterSubscriptionType>> GetAllNewsLetterSubscriptionTypesAsync(int storeId = 0)
    {
        var mappedIds = await _storeMappingRepository.Table
            .Where(m => m.EntityName == nameof(NewsLetterSubscriptionType) && m.StoreId == storeId).Select(m => m.EntityId).ToListAsync();
        return await _subscriptionTypeRepository.Table
            .Where(t => storeId == 0 || !t.LimitedToStores || mappedIds.Contains(t.Id))
            .OrderBy(t => t.DisplayOrder).ThenBy(t => t.Id).ToListAsync();
    }
}

public interface IWorkflowMessageService
{
    Task<IList<int>> SendCustomerPasswordRecoveryMessageAsync(Customer customer, int languageId);
}

public class WorkflowMessageService : IWorkflowMessageService
{
    private readonly IRepository<QueuedEmail> _queuedEmailRepository;

    public WorkflowMessageService(IRepository<QueuedEmail> queuedEmailRepository)
    {
        _queuedEmailRepository = queuedEmailRepository;
    }

    /// <summary>Queues the password recovery email of the customer; returns the queued email ids.</summary>
    public async Task<IList<int>> SendCustomerPasswordRecoveryMessageAsync(Customer customer, int languageId)
    {
        var toName = $"{customer.FirstName} {customer.LastName}".Trim();
        // This stub writes a fixed English subject and body and ignores languageId, unlike
        // nopCommerce, which builds the email from the localized password recovery message
        // template and its tokens.
        var email = new QueuedEmail
        {
            To = customer.Email,
            ToName = string.IsNullOrEmpty(toName) ? customer.Email : toName,
            Subject = "Password recovery",
            Body = $"A password recovery was requested for the account {customer.Email}.",
            CreatedOnUtc = DateTime.UtcNow
        };
        await _queuedEmailRepository.InsertAsync(email);
        return [email.Id];
    }
}
