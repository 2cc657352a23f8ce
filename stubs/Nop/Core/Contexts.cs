// Stand-in for nopCommerce (Nop.Core): store and work contexts of the current request.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Core;

public interface IStoreContext
{
    Task<Store> GetCurrentStoreAsync();
    Task<int> GetActiveStoreScopeConfigurationAsync();
}

public interface IWorkContext
{
    Task<Customer> GetCurrentCustomerAsync();
}

/// <summary>The current store is the first store; the admin's store scope comes from the
/// <c>storeScope</c> query or form value (0 = all stores).</summary>
public class StoreContext : IStoreContext
{
    private readonly IRepository<Store> _storeRepository;
    private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _httpContextAccessor;

    public StoreContext(IRepository<Store> storeRepository, Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor)
    {
        _storeRepository = storeRepository;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Ignores the request and returns the store with the lowest DisplayOrder, then Id, or null
    /// when there is none. nopCommerce first matches the request host against the stores' hosts.
    /// </summary>
    public async Task<Store> GetCurrentStoreAsync()
    {
        return _storeRepository.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).FirstOrDefault();
    }

    public async Task<int> GetActiveStoreScopeConfigurationAsync()
    {
        var request = _httpContextAccessor.HttpContext?.Request;
        string value = request?.Query["storeScope"];
        if (string.IsNullOrEmpty(value) && request?.HasFormContentType == true)
            value = request.Form["storeScope"];
        if (!int.TryParse(value, out var storeId) || storeId <= 0)
            return 0;
        return _storeRepository.Table.Any(s => s.Id == storeId) ? storeId : 0;
    }
}

/// <summary>The current customer is the built-in administrator.</summary>
public class WorkContext : IWorkContext
{
    private readonly IRepository<Customer> _customerRepository;

    public WorkContext(IRepository<Customer> customerRepository)
    {
        _customerRepository = customerRepository;
    }

    /// <summary>
    /// Ignores the request. nopCommerce resolves the customer from the signed-in user or a guest
    /// cookie.
    /// </summary>
    public async Task<Customer> GetCurrentCustomerAsync()
    {
        return _customerRepository.Table.Where(c => c.SystemName == NopCustomerDefaults.AdministratorsRoleName).FirstOrDefault()
            ?? _customerRepository.Table.OrderBy(c => c.Id).FirstOrDefault();
    }
}
