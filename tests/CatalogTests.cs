using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Menus;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Vendors;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Tests;

/// <summary>
/// One host and one PrestaShop stand-in; the catalogue steps run once on the data file, then once
/// more after one manufacturer was changed in it.
/// </summary>
public sealed class CatalogFixture : IAsyncLifetime
{
    /// <summary>
    /// ASecondRunUpdatesOnlyTheChangedRow loops over this same array. A step added here is
    /// therefore also checked to update nothing on the second run, unless it is Manufacturers.
    /// </summary>
    public static readonly MigrationStepType[] CatalogSteps =
    [
        MigrationStepType.TaxRuleGroups, MigrationStepType.Manufacturers, MigrationStepType.Suppliers,
        MigrationStepType.Categories, MigrationStepType.Features, MigrationStepType.Attributes
    ];

    public TestHost Host { get; private set; }
    public PrestashopStandIn Shop { get; private set; }
    public MigrationRun FirstRun { get; private set; }
    public MigrationRun SecondRun { get; private set; }

    public async Task InitializeAsync()
    {
        Shop = await PrestashopStandIn.StartAsync();
        Host = await TestHost.StartAsync();
        await Host.WithScopeAsync(async provider =>
        {
            // The French language is added before the first run so that translations have a
            // language to go to. FrenchAsync looks for language id 2, so it relies on this row
            // getting that id.
            await provider.GetRequiredService<IRepository<Language>>().InsertAsync(
                new Language { Name = "Français", LanguageCulture = "fr-FR", UniqueSeoCode = "fr", Published = true, DisplayOrder = 2 });
            return 0;
        });
        await ConfigureAsync(Host, Shop);
        FirstRun = await RunAsync(Host, CatalogSteps);

        // change one manufacturer in the data file and serve the changed file
        var data = Shop.Data.DeepClone().AsObject();
        var manufacturer = data["resources"]!["manufacturers"]!.AsArray().Single(row => (int)row!["id"]! == 2)!;
        manufacturer["name"] = "Verre & Cie";
        manufacturer["date_upd"] = "2024-02-01 10:00:00";
        await Shop.DisposeAsync();
        Shop = await PrestashopStandIn.StartAsync(data);
        await ConfigureAsync(Host, Shop);
        SecondRun = await RunAsync(Host, CatalogSteps);
    }

    public async Task DisposeAsync()
    {
        await Host.DisposeAsync();
        await Shop.DisposeAsync();
    }

    /// <summary>Points the plugin at the stand-in.</summary>
    public static Task ConfigureAsync(TestHost host, PrestashopStandIn shop) => host.WithScopeAsync(async provider =>
    {
        var settings = await provider.GetRequiredService<MigrationSettingsService>().LoadAsync(0);
        // A trailing slash is added here, while the cart rule tests save the bare BaseUrl, so the
        // plugin receives the address in both forms.
        settings.StoreUrl = shop.BaseUrl + "/";
        settings.WebserviceKey = shop.Key;
        await provider.GetRequiredService<ISettingService>().SaveSettingAsync(settings);
        return 0;
    });

    /// <summary>Starts an import of the steps as the dashboard does and waits until it ends.</summary>
    public static async Task<MigrationRun> RunAsync(TestHost host, params MigrationStepType[] steps)
    {
        var run = await host.RunAsync(steps, "stand-in");
        // The message includes LastError, so a failed run shows why it stopped.
        Assert.True(run.Status == MigrationRunStatus.Completed, $"{run.Status}: {run.LastError}");
        return run;
    }
}

public class CatalogTests(CatalogFixture fixture) : IClassFixture<CatalogFixture>
{
    /// <summary>
    /// Every test reads the same host. Rows added by one test, such as the stock test's products
    /// and maps, stay there for the others.
    /// </summary>
    private TestHost Host => fixture.Host;

    private async Task<MigrationStep> StepAsync(MigrationRun run, MigrationStepType type) =>
        (await Host.RowsAsync<MigrationStep>()).Single(step => step.RunId == run.Id && step.StepType == type);

    private async Task<MigrationMap> MapAsync(string prestashopId) =>
        (await Host.RowsAsync<MigrationMap>()).Single(map => map.PrestashopId == prestashopId);

    /// <summary>
    /// Only the active slug with language id 0 is taken, so localized slugs do not make Single
    /// fail.
    /// </summary>
    private async Task<string> SlugAsync(string entityName, int entityId) =>
        (await Host.RowsAsync<UrlRecord>()).Single(url => url.EntityName == entityName && url.EntityId == entityId && url.IsActive && url.LanguageId == 0).Slug;

    private async Task<string> FrenchAsync(string entityName, int entityId, string key) =>
        (await Host.RowsAsync<LocalizedProperty>()).Single(value => value.LocaleKeyGroup == entityName && value.EntityId == entityId &&
            value.LocaleKey == key && value.LanguageId == 2).LocaleValue;

    [Fact]
    public async Task TaxRuleGroupsBecomeTaxCategoriesWithTheRateOfTheDefaultCountryInTheMap()
    {
        var categories = await Host.RowsAsync<TaxCategory>();
        foreach (var group in fixture.Shop.Rows("tax_rule_groups"))
            Assert.Contains(categories, category => category.Name == group["name"]!.ToString());

        var standard = await MapAsync("tax_rule_groups/1");
        Assert.Equal(nameof(TaxCategory), standard.NopEntityName);
        // Group 1 has two rates in ExtraJson; the rate kept as "rate" is 20, the default country's
        // rate. Group 2 keeps 5.5.
        Assert.Equal(20m, (decimal)JsonNode.Parse(standard.ExtraJson)!["rate"]!);
        Assert.Equal(2, JsonNode.Parse(standard.ExtraJson)!["rates"]!.AsArray().Count);
        Assert.Equal(5.5m, (decimal)JsonNode.Parse((await MapAsync("tax_rule_groups/2")).ExtraJson)!["rate"]!);
    }

    [Fact]
    public async Task ManufacturersAreImportedWithSlugTranslationsAndImage()
    {
        Assert.Equal(3, (await StepAsync(fixture.FirstRun, MigrationStepType.Manufacturers)).Succeeded);

        var map = await MapAsync("manufacturers/1");
        Assert.Equal(nameof(Manufacturer), map.NopEntityName);
        var manufacturer = (await Host.RowsAsync<Manufacturer>()).Single(item => item.Id == map.NopEntityId);
        Assert.Equal("Atelier Nord", manufacturer.Name);
        Assert.Equal(new DateTime(2023, 12, 1, 15, 30, 0), manufacturer.UpdatedOnUtc);
        Assert.True(manufacturer.PictureId > 0);
        Assert.Equal("atelier-nord", await SlugAsync(nameof(Manufacturer), manufacturer.Id));
        Assert.Equal("Textiles Atelier Nord", await FrenchAsync(nameof(Manufacturer), manufacturer.Id, nameof(Manufacturer.MetaTitle)));
    }

    [Fact]
    public async Task SuppliersAreImportedAsVendors()
    {
        var vendors = await Host.RowsAsync<Vendor>();
        // The comparison is ordered, so the vendors must come back in this order.
        Assert.Equal(new[] { "Lin Provence", "Céramiques du Sud" }, vendors.Select(vendor => vendor.Name));

        var map = await MapAsync("suppliers/1");
        Assert.Equal(nameof(Vendor), map.NopEntityName);
        Assert.Equal(vendors[0].Id, map.NopEntityId);
        Assert.True(vendors[0].PictureId > 0);
        Assert.Equal("lin-provence", await SlugAsync(nameof(Vendor), vendors[0].Id));
        Assert.Equal("<p>Grossiste en lin.</p>", await FrenchAsync(nameof(Vendor), vendors[0].Id, nameof(Vendor.Description)));
    }

    [Fact]
    public async Task CategoriesKeepTheTreeSlugsTranslationsImagesAndPublishTheCategoriesMenu()
    {
        var categories = await Host.RowsAsync<Category>();
        // The four names are compared in order. Candles (index 2) is a child of Living room, which
        // is at the top level (parent 0). Archive (index 3) is unpublished.
        Assert.Equal(new[] { "Living room", "Kitchen", "Candles", "Archive" }, categories.Select(category => category.Name));
        var livingRoom = categories[0];
        Assert.Equal(0, livingRoom.ParentCategoryId);
        Assert.Equal(livingRoom.Id, categories[2].ParentCategoryId);
        Assert.False(categories[3].Published);
        Assert.True(livingRoom.PictureId > 0);
        Assert.Equal("living-room", await SlugAsync(nameof(Category), livingRoom.Id));
        Assert.Equal("Salon", await FrenchAsync(nameof(Category), livingRoom.Id, nameof(Category.Name)));
        // Living room comes from categories/3. Categories 1 and 2 are not imported as categories;
        // each gets a log entry mentioning Home/Root instead.
        Assert.Equal(livingRoom.Id, (await MapAsync("categories/3")).NopEntityId);

        // The categories step also publishes the menu that shows all categories and maps it under
        // the id "menu-1".
        Assert.True((await Host.RowsAsync<Menu>()).Single(menu => menu.DisplayAllCategories).Published);
        Assert.Equal(PrestashopEntityType.NopMenu, (await MapAsync("menu-1")).EntityType);

        var logs = (await Host.RowsAsync<MigrationLog>()).Where(log => log.RunId == fixture.FirstRun.Id).ToList();
        Assert.Contains(logs, log => log.PrestashopId == "categories/1" && log.Message.Contains("Home/Root"));
        Assert.Contains(logs, log => log.PrestashopId == "categories/2" && log.Message.Contains("Home/Root"));
    }

    [Fact]
    public async Task FeaturesBecomeSpecificationAttributesAndOptionsAsTheProductStepReadsThem()
    {
        var attributes = await Host.RowsAsync<SpecificationAttribute>();
        Assert.Equal(new[] { "Material", "Height" }, attributes.Select(attribute => attribute.Name));
        Assert.Equal(new[] { "Linen", "Ceramic" }, (await Host.RowsAsync<SpecificationAttributeOption>()).Select(option => option.Name));
        Assert.Equal(nameof(SpecificationAttribute), (await MapAsync("product_features/1")).NopEntityName);

        var linen = await MapAsync("product_feature_values/1");
        Assert.Equal(nameof(SpecificationAttributeOption), linen.NopEntityName);
        Assert.Equal(attributes[0].Id, linen.ParentNopEntityId);
        Assert.Equal("Lin", await FrenchAsync(nameof(SpecificationAttributeOption), linen.NopEntityId, nameof(SpecificationAttributeOption.Name)));

        // Feature value 3 is a custom value. It maps to the Height attribute itself instead of an
        // option, and its text "25 cm" is kept in ExtraJson.
        var custom = await MapAsync("product_feature_values/3");
        Assert.Equal((nameof(SpecificationAttribute), attributes[1].Id), (custom.NopEntityName, custom.ParentNopEntityId));
        Assert.Equal("25 cm", JsonNode.Parse(custom.ExtraJson)!["custom_value"]!.ToString());
    }

    [Fact]
    public async Task AttributesBecomeProductAttributesWithOptionValuesInTheMap()
    {
        var attributes = await Host.RowsAsync<ProductAttribute>();
        Assert.Equal(new[] { "Size", "Color" }, attributes.Select(attribute => attribute.Name));

        var color = await MapAsync("product_options/2");
        Assert.Equal((nameof(ProductAttribute), attributes[1].Id), (color.NopEntityName, color.NopEntityId));
        // The comparison ignores case, so it passes whether the flag is written as "True" or
        // "true".
        Assert.Equal("True", JsonNode.Parse(color.ExtraJson)!["is_color_group"]!.ToString(), ignoreCase: true);
        Assert.Equal("color", JsonNode.Parse(color.ExtraJson)!["group_type"]!.ToString());

        var blueMap = await MapAsync("product_option_values/4");
        var blue = JsonNode.Parse(blueMap.ExtraJson)!;
        Assert.Equal(attributes[1].Id, blueMap.ParentNopEntityId);
        // The value's names are keyed by PrestaShop language id: "1" gives Blue and "2" gives
        // Bleu. The colour's hex code sits next to them.
        Assert.Equal(("Blue", "Bleu", "#1F4E79"), (blue["name"]!["1"]!.ToString(), blue["name"]!["2"]!.ToString(), blue["color"]!.ToString()));
    }

    [Fact]
    public async Task StockLevelsOfMappedProductsAreImportedForTheTargetShop()
    {
        // The product step is not run, so two products with stock 1 are inserted and mapped
        // directly as products/2 and products/3 for the stock step to find.
        var (simple, other) = await Host.WithScopeAsync(async provider =>
        {
            var products = provider.GetRequiredService<IRepository<Product>>();
            var maps = provider.GetRequiredService<MigrationMapService>();
            Product Product(string name) => new() { Name = name, ManageInventoryMethod = ManageInventoryMethod.ManageStock, StockQuantity = 1 };
            var (first, second) = (Product("Vase"), Product("Candle"));
            await products.InsertAsync([first, second]);
            await maps.SaveAsync(1, PrestashopEntityType.Product, "products/2", nameof(Product), first.Id, 0, true);
            await maps.SaveAsync(1, PrestashopEntityType.Product, "products/3", nameof(Product), second.Id, 0, true);
            return (first.Id, second.Id);
        });

        var run = await CatalogFixture.RunAsync(Host, MigrationStepType.Stock);

        var stock = (await Host.RowsAsync<Product>()).ToDictionary(product => product.Id, product => product.StockQuantity);
        // The stock step replaces the starting quantity of 1 with 5 and 3.
        Assert.Equal((5, 3), (stock[simple], stock[other]));
        var logs = (await Host.RowsAsync<MigrationLog>()).Where(log => log.RunId == run.Id).ToList();
        // Stock row 8 belongs to another shop and row 6 to a product with no map. Each is logged
        // instead of applied.
        Assert.Contains(logs, log => log.PrestashopId == "stock_availables/8" && log.Message.Contains("another PrestaShop shop"));
        Assert.Contains(logs, log => log.PrestashopId == "stock_availables/6" && log.Message.Contains("not migrated"));
    }

    [Fact]
    public async Task ASecondRunUpdatesOnlyTheChangedRow()
    {
        foreach (var type in CatalogFixture.CatalogSteps)
        {
            var step = await StepAsync(fixture.SecondRun, type);
            // The step type is part of the tuple, so a failed assertion names the step. Only
            // manufacturers has one update, from the changed manufacturers/2.
            Assert.Equal((type, 0, type == MigrationStepType.Manufacturers ? 1 : 0), (type, step.Succeeded, step.Updated));
        }

        var map = await MapAsync("manufacturers/2");
        Assert.Equal("Verre & Cie", (await Host.RowsAsync<Manufacturer>()).Single(item => item.Id == map.NopEntityId).Name);
    }

    [Fact]
    public async Task ExistingManufacturersAndCategoriesAreMatchedByNameAndSlug()
    {
        await using var host = await TestHost.StartAsync();
        var (manufacturerId, categoryId) = await host.WithScopeAsync(async provider =>
        {
            var manufacturer = new Manufacturer { Name = "Atelier Nord", Published = true };
            await provider.GetRequiredService<IRepository<Manufacturer>>().InsertAsync(manufacturer);
            var category = new Category { Name = "Cooking", Published = true };
            await provider.GetRequiredService<IRepository<Category>>().InsertAsync(category);
            await provider.GetRequiredService<IRepository<UrlRecord>>().InsertAsync(
                new UrlRecord { EntityName = nameof(Category), EntityId = category.Id, Slug = "kitchen", IsActive = true });
            return (manufacturer.Id, category.Id);
        });
        await CatalogFixture.ConfigureAsync(host, fixture.Shop);

        await CatalogFixture.RunAsync(host, MigrationStepType.Manufacturers, MigrationStepType.Categories);

        var maps = await host.RowsAsync<MigrationMap>();
        Assert.Contains(maps, map => map.PrestashopId == "manufacturers/1" && map.NopEntityId == manufacturerId && !map.CreatedByPlugin);
        Assert.Contains(maps, map => map.PrestashopId == "categories/4" && map.NopEntityId == categoryId && !map.CreatedByPlugin);
        // Exactly one Atelier Nord remains, so no duplicate was created. The existing category
        // keeps the name Cooking.
        Assert.Single(await host.RowsAsync<Manufacturer>(), manufacturer => manufacturer.Name == "Atelier Nord");
        Assert.Equal("Cooking", (await host.RowsAsync<Category>()).Single(category => category.Id == categoryId).Name);
    }
}
