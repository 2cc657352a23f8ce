// Stand-in for nopCommerce (Nop.Services.Customers): customers, roles, passwords and customer addresses.
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Customers;

public static class NopCustomerServicesDefaults
{
    /// <summary>Length of a password salt.</summary>
    public static int PasswordSaltKeySize => 5;
}

public interface ICustomerService
{
    Task<Customer> GetCustomerByIdAsync(int customerId);
    Task<Customer> GetCustomerByEmailAsync(string email);
    Task InsertCustomerAsync(Customer customer);
    Task UpdateCustomerAsync(Customer customer);
    Task DeleteCustomerAsync(Customer customer);
    Task<Customer> InsertGuestCustomerAsync();
    Task<CustomerRole> GetCustomerRoleByIdAsync(int customerRoleId);
    Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName);
    Task<IList<CustomerRole>> GetAllCustomerRolesAsync(bool showHidden = false);
    Task InsertCustomerRoleAsync(CustomerRole customerRole);
    Task UpdateCustomerRoleAsync(CustomerRole customerRole);
    Task DeleteCustomerRoleAsync(CustomerRole customerRole);
    Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true);
    Task<bool> IsRegisteredAsync(Customer customer, bool onlyActiveCustomerRoles = true);
    Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping);
    Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role);
    Task<CustomerPassword> GetCurrentPasswordAsync(int customerId);
    Task InsertCustomerPasswordAsync(CustomerPassword customerPassword);
    Task<IList<Address>> GetAddressesByCustomerIdAsync(int customerId);
    Task InsertCustomerAddressAsync(Customer customer, Address address);
    Task RemoveCustomerAddressAsync(Customer customer, Address address);
}

public class CustomerService : ICustomerService
{
    private readonly IRepository<Address> _addressRepository;
    private readonly IRepository<Customer> _customerRepository;
    private readonly IRepository<CustomerAddressMapping> _customerAddressMappingRepository;
    private readonly IRepository<CustomerCustomerRoleMapping> _customerRoleMappingRepository;
    private readonly IRepository<CustomerPassword> _customerPasswordRepository;
    private readonly IRepository<CustomerRole> _customerRoleRepository;

    public CustomerService(IRepository<Address> addressRepository,
        IRepository<Customer> customerRepository,
        IRepository<CustomerAddressMapping> customerAddressMappingRepository,
        IRepository<CustomerCustomerRoleMapping> customerRoleMappingRepository,
        IRepository<CustomerPassword> customerPasswordRepository,
        IRepository<CustomerRole> customerRoleRepository)
    {
        _addressRepository = addressRepository;
        _customerRepository = customerRepository;
        _customerAddressMappingRepository = customerAddressMappingRepository;
        _customerRoleMappingRepository = customerRoleMappingRepository;
        _customerPasswordRepository = customerPasswordRepository;
        _customerRoleRepository = customerRoleRepository;
    }

    public Task<Customer> GetCustomerByIdAsync(int customerId) => _customerRepository.GetByIdAsync(customerId);

    public async Task<Customer> GetCustomerByEmailAsync(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return null;
        // This stub trims and lowercases the email and compares it with the lowercased column, so
        // it matches case-insensitively; nopCommerce compares the stored email with the argument
        // as given.
        var normalized = email.Trim().ToLowerInvariant();
        return await _customerRepository.Table.Where(c => c.Email.ToLower() == normalized)
            .OrderBy(c => c.Id).FirstOrDefaultAsync();
    }

    public Task InsertCustomerAsync(Customer customer) => _customerRepository.InsertAsync(customer);

    public Task UpdateCustomerAsync(Customer customer) => _customerRepository.UpdateAsync(customer);

    /// <summary>Marks the customer deleted; the row stays.</summary>
    public Task DeleteCustomerAsync(Customer customer)
    {
        // This stub marks any customer deleted, unlike nopCommerce, which throws when asked to
        // delete a system account.
        customer.Deleted = true;
        return _customerRepository.UpdateAsync(customer);
    }

    public async Task<Customer> InsertGuestCustomerAsync()
    {
        var customer = new Customer
        {
            CustomerGuid = Guid.NewGuid(),
            Active = true,
            CreatedOnUtc = DateTime.UtcNow,
            LastActivityDateUtc = DateTime.UtcNow
        };
        await _customerRepository.InsertAsync(customer);
        // When no Guests role exists, this stub still inserts the customer and gives it no role,
        // unlike nopCommerce, which throws before inserting.
        var guestRole = await GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.GuestsRoleName);
        if (guestRole != null)
            await _customerRoleMappingRepository.InsertAsync(new CustomerCustomerRoleMapping { CustomerId = customer.Id, CustomerRoleId = guestRole.Id });
        return customer;
    }

    public Task<CustomerRole> GetCustomerRoleByIdAsync(int customerRoleId) => _customerRoleRepository.GetByIdAsync(customerRoleId);

    public async Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName)
    {
        if (string.IsNullOrWhiteSpace(systemName))
            return null;
        return await _customerRoleRepository.Table.Where(r => r.SystemName == systemName).OrderBy(r => r.Id).FirstOrDefaultAsync();
    }

    public async Task<IList<CustomerRole>> GetAllCustomerRolesAsync(bool showHidden = false) =>
        await _customerRoleRepository.Table.Where(r => showHidden || r.Active).OrderBy(r => r.Name).ToListAsync();

    public Task InsertCustomerRoleAsync(CustomerRole customerRole) => _customerRoleRepository.InsertAsync(customerRole);

    public Task UpdateCustomerRoleAsync(CustomerRole customerRole) => _customerRoleRepository.UpdateAsync(customerRole);

    public Task DeleteCustomerRoleAsync(CustomerRole customerRole) => _customerRoleRepository.DeleteAsync(customerRole);

    public async Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true)
    {
        // A null customer or empty role name is not checked here (an empty name just matches no
        // role), unlike nopCommerce, which throws ArgumentNullException for either.
        var roleIds = await _customerRoleRepository.Table
            .Where(r => r.SystemName == customerRoleSystemName && (!onlyActiveCustomerRoles || r.Active)).Select(r => r.Id).ToListAsync();
        return await _customerRoleMappingRepository.Table.AnyAsync(m => m.CustomerId == customer.Id && roleIds.Contains(m.CustomerRoleId));
    }

    public Task<bool> IsRegisteredAsync(Customer customer, bool onlyActiveCustomerRoles = true) =>
        IsInCustomerRoleAsync(customer, NopCustomerDefaults.RegisteredRoleName, onlyActiveCustomerRoles);

    public Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping) => _customerRoleMappingRepository.InsertAsync(roleMapping);

    public Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role) =>
        _customerRoleMappingRepository.DeleteAsync(m => m.CustomerId == customer.Id && m.CustomerRoleId == role.Id);

    public Task<CustomerPassword> GetCurrentPasswordAsync(int customerId) =>
        _customerPasswordRepository.Table.Where(p => p.CustomerId == customerId)
            .OrderByDescending(p => p.CreatedOnUtc).ThenByDescending(p => p.Id).FirstOrDefaultAsync();

    public Task InsertCustomerPasswordAsync(CustomerPassword customerPassword) => _customerPasswordRepository.InsertAsync(customerPassword);

    public async Task<IList<Address>> GetAddressesByCustomerIdAsync(int customerId)
    {
        var addressIds = await _customerAddressMappingRepository.Table.Where(m => m.CustomerId == customerId).Select(m => m.AddressId).ToListAsync();
        return await _addressRepository.Table.Where(a => addressIds.Contains(a.Id)).OrderBy(a => a.Id).ToListAsync();
    }

    public async Task InsertCustomerAddressAsync(Customer customer, Address address)
    {
        if (!await _customerAddressMappingRepository.Table.AnyAsync(m => m.CustomerId == customer.Id && m.AddressId == address.Id))
            await _customerAddressMappingRepository.InsertAsync(new CustomerAddressMapping { CustomerId = customer.Id, AddressId = address.Id });
    }

    public Task RemoveCustomerAddressAsync(Customer customer, Address address) =>
        _customerAddressMappingRepository.DeleteAsync(m => m.CustomerId == customer.Id && m.AddressId == address.Id);
}
