// Stand-in for the nopCommerce installation data: the rows a new store database starts with.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Web.Framework.Infrastructure;

public static class NopSeed
{
    private static Task InsertAsync<T>(IServiceProvider provider, params T[] entities) where T : Nop.Core.BaseEntity =>
        provider.GetRequiredService<IRepository<T>>().InsertAsync(entities);

    public static async Task SeedAsync(IServiceProvider provider)
    {
        await InsertAsync(provider, new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", Published = true, DisplayOrder = 1 });
        await InsertAsync(provider, new Store { Name = "Your store name", Url = "http://localhost/", DefaultLanguageId = 1, DisplayOrder = 1 });
        await InsertAsync(provider,
            new CustomerRole { Name = "Administrators", SystemName = NopCustomerDefaults.AdministratorsRoleName, Active = true, IsSystemRole = true },
            new CustomerRole { Name = "Registered", SystemName = NopCustomerDefaults.RegisteredRoleName, Active = true, IsSystemRole = true },
            new CustomerRole { Name = "Guests", SystemName = NopCustomerDefaults.GuestsRoleName, Active = true, IsSystemRole = true });
        await InsertAsync(provider, new Customer
        {
            CustomerGuid = Guid.NewGuid(),
            Email = "admin@yourstore.com",
            Username = "admin@yourstore.com",
            SystemName = NopCustomerDefaults.AdministratorsRoleName,
            Active = true,
            RegisteredInStoreId = 1,
            CreatedOnUtc = DateTime.UtcNow,
            LastActivityDateUtc = DateTime.UtcNow
        });
        await InsertAsync(provider, new CustomerCustomerRoleMapping { CustomerId = 1, CustomerRoleId = 1 });
        await InsertAsync(provider, new NewsLetterSubscriptionType { Name = "Newsletter", DisplayOrder = 1 });
        await InsertAsync(provider, new Warehouse { Name = "Warehouse 1" });
    }
}
