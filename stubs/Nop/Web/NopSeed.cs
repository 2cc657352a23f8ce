// Stand-in for the nopCommerce installation data: the rows a new store database starts with.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Configuration;

namespace Nop.Web.Framework.Infrastructure;

/// <summary>
/// Seeds a new store database with one language, store and currency and a few other base rows, far
/// fewer than the nopCommerce installation writes, and the admin customer gets no password. Each
/// InsertAsync call resolves that entity's repository from the provider. Later rows use the ids of
/// earlier ones: some are read back after the insert (dollar.Id, inches.Id) and some are hard-coded
/// as 1, which holds only on an empty database.
/// </summary>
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

        var settingService = provider.GetRequiredService<ISettingService>();
        var dollar = new Currency
        {
            Name = "US Dollar", CurrencyCode = "USD", Rate = 1, DisplayLocale = "en-US", CustomFormatting = string.Empty,
            Published = true, DisplayOrder = 1, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow,
            RoundingType = RoundingType.Rounding001
        };
        await InsertAsync(provider, dollar);
        await settingService.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = dollar.Id });

        var inches = new MeasureDimension { Name = "inch(es)", SystemKeyword = "inches", Ratio = 1, DisplayOrder = 1 };
        var pounds = new MeasureWeight { Name = "lb(s)", SystemKeyword = "lb", Ratio = 1, DisplayOrder = 1 };
        await InsertAsync(provider, inches, new MeasureDimension { Name = "meter(s)", SystemKeyword = "meters", Ratio = 0.0254m, DisplayOrder = 2 });
        await InsertAsync(provider, pounds, new MeasureWeight { Name = "kg(s)", SystemKeyword = "kg", Ratio = 0.45359237m, DisplayOrder = 2 });
        await settingService.SaveSettingAsync(new MeasureSettings { BaseDimensionId = inches.Id, BaseWeightId = pounds.Id });

        await InsertAsync(provider, new ProductTemplate { Name = "Simple product", ViewPath = "ProductTemplate.Simple", DisplayOrder = 1 });
        await InsertAsync(provider, new Nop.Core.Domain.Menus.Menu { Name = "Categories", MenuType = Nop.Core.Domain.Menus.MenuType.Dropdown, DisplayAllCategories = true, DisplayOrder = 1 });
        await InsertAsync(provider, new CategoryTemplate { Name = "Products in Grid or Lines", ViewPath = "CategoryTemplate.ProductsInGridOrLines", DisplayOrder = 1 });
        await InsertAsync(provider, new ManufacturerTemplate { Name = "Products in Grid or Lines", ViewPath = "ManufacturerTemplate.ProductsInGridOrLines", DisplayOrder = 1 });
        await InsertAsync(provider, new TopicTemplate { Name = "Default template", ViewPath = "TopicDetails", DisplayOrder = 1 });

        var unitedStates = new Country { Name = "United States", TwoLetterIsoCode = "US", ThreeLetterIsoCode = "USA", AllowsBilling = true, AllowsShipping = true, Published = true, DisplayOrder = 1 };
        await InsertAsync(provider, unitedStates,
            new Country { Name = "France", TwoLetterIsoCode = "FR", ThreeLetterIsoCode = "FRA", AllowsBilling = true, AllowsShipping = true, Published = true, DisplayOrder = 2 },
            new Country { Name = "Germany", TwoLetterIsoCode = "DE", ThreeLetterIsoCode = "DEU", AllowsBilling = true, AllowsShipping = true, Published = true, DisplayOrder = 3 });
        await InsertAsync(provider, new StateProvince { CountryId = unitedStates.Id, Name = "New York", Abbreviation = "NY", Published = true, DisplayOrder = 1 });
        await InsertAsync(provider, new TaxCategory { Name = "Standard", DisplayOrder = 1 });
        await InsertAsync(provider, new NewsLetterSubscriptionType { Name = "Newsletter", DisplayOrder = 1 });
        await InsertAsync(provider, new Warehouse { Name = "Warehouse 1" });
    }
}
