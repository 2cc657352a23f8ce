/*
 * Imports catalogue data and products from a PrestashopStandIn into a test host and checks the
 * nopCommerce catalogue that results. ProductImport holds the shared steps: ConfigureAsync stores
 * the shop URL and key and can add a French language, and RunAsync starts a run with the stored
 * settings plus per-run changes and returns its Products step. ProductImportFixture runs the
 * import twice on one host, so ProductTests can check both the fields and a second run that
 * changes nothing. ProductChangeTests and ProductMatchTests use their own hosts, to import changed
 * shop data and to match an existing product by SKU.
 */
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Vendors;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Tests;

/// <summary>Runs of the catalogue steps and Products against the PrestaShop stand-in.</summary>
public static class ProductImport
{
    /// <summary>
    /// The steps, in the order they are passed to a run, whose data the imported products are later
    /// checked to link to: tax groups, manufacturers, suppliers, categories, features and
    /// attributes.
    /// </summary>
    public static readonly MigrationStepType[] CatalogueAndProducts =
    [
        MigrationStepType.TaxRuleGroups, MigrationStepType.Manufacturers, MigrationStepType.Suppliers, MigrationStepType.Categories,
        MigrationStepType.Features, MigrationStepType.Attributes, MigrationStepType.Products
    ];

    /// <summary>Points the plugin at the shop; adds French, the shop's second language, to the store.</summary>
    public static Task ConfigureAsync(TestHost host, PrestashopStandIn shop, bool addFrench = true) => host.WithScopeAsync(async provider =>
    {
        // LoadAsync(0) reads the settings object, which is then saved back whole with the URL and
        // key changed.
        var settings = await provider.GetRequiredService<MigrationSettingsService>().LoadAsync(0);
        settings.StoreUrl = shop.BaseUrl;
        settings.WebserviceKey = shop.Key;
        await provider.GetRequiredService<ISettingService>().SaveSettingAsync(settings);
        // A second call on the same host passes addFrench false, because otherwise the language
        // row would be inserted again.
        if (addFrench)
            await provider.GetRequiredService<IRepository<Language>>().InsertAsync(new Language
            {
                Name = "Français", LanguageCulture = "fr-FR", UniqueSeoCode = "fr", Published = true, DisplayOrder = 2
            });
        // The scope callback must return a value; true is returned and ignored.
        return true;
    });

    /// <summary>Imports the steps with the stored settings, changed by <paramref name="change"/>, and returns the Products step.</summary>
    public static async Task<MigrationStep> RunAsync(TestHost host, MigrationStepType[] steps, Action<PrestashopMigrationSettings> change = null)
    {
        // The change is applied to a loaded copy that is passed serialized to the run and never
        // saved, so every later run starts again from the stored settings.
        var settings = await host.WithScopeAsync(provider => provider.GetRequiredService<MigrationSettingsService>().LoadAsync(0));
        change?.Invoke(settings);
        var run = await host.RunAsync(steps, settings.StoreUrl, JsonConvert.SerializeObject(settings));
        // A run that does not reach Completed fails the calling test here.
        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        var runId = run.Id;

        var all = await host.WithScopeAsync(provider => provider.GetRequiredService<MigrationRunService>().GetStepsAsync(runId));
        // Single throws when steps lacks Products, so every call has to include that step.
        return all.Single(step => step.StepType == MigrationStepType.Products);
    }

    public static async Task<Product> ProductAsync(TestHost host, string sku) =>
        (await host.RowsAsync<Product>()).Single(product => product.Sku == sku);
}

/// <summary>The data file imported once, then again unchanged.</summary>
public sealed class ProductImportFixture : IAsyncLifetime
{
    public TestHost Host { get; private set; }
    public PrestashopStandIn Shop { get; private set; }
    /// <summary>
    /// First and Second are the Products steps of the two runs, the second run reading unchanged
    /// data.
    /// </summary>
    public MigrationStep First { get; private set; }
    public MigrationStep Second { get; private set; }

    /// <summary>
    /// xUnit runs this once before the tests of ProductTests, so all of those tests read the same
    /// host and database.
    /// </summary>
    public async Task InitializeAsync()
    {
        Shop = await PrestashopStandIn.StartAsync();
        Host = await TestHost.StartAsync();
        await ProductImport.ConfigureAsync(Host, Shop);
        First = await ProductImport.RunAsync(Host, ProductImport.CatalogueAndProducts);
        Second = await ProductImport.RunAsync(Host, ProductImport.CatalogueAndProducts);
    }

    public async Task DisposeAsync()
    {
        // The host is stopped before the shop process.
        await Host.DisposeAsync();
        await Shop.DisposeAsync();
    }
}

/// <summary>
/// All tests here share one ProductImportFixture, so they only read the imported data that the
/// other tests also assert on.
/// </summary>
public class ProductTests(ProductImportFixture fixture) : IClassFixture<ProductImportFixture>
{
    private TestHost Host => fixture.Host;

    [Fact]
    public async Task ProductsStepImportsEveryProductWithItsFieldsAndASecondRunUpdatesNothing()
    {
        // All five products are created on the first run; the second run skips all five and
        // changes nothing.
        Assert.Equal((5, 5, 0, 0), (fixture.First.Extracted, fixture.First.Succeeded, fixture.First.Updated, fixture.First.Failed));
        Assert.Equal((5, 0, 0, 0), (fixture.Second.Skipped, fixture.Second.Succeeded, fixture.Second.Updated, fixture.Second.Failed));

        var products = await Host.RowsAsync<Product>();
        Assert.Equal(5, products.Count);
        var cushion = await ProductImport.ProductAsync(Host, "CUSH-LIN");
        // 0.4 kg, 45 x 2 cm in the store's pounds and inches
        Assert.Equal(("Linen cushion cover", 29.90m, 0.8818m, 17.7165m, 0.7874m, "AN-CUSH-01", "3760123450012"),
            (cushion.Name, cushion.Price, cushion.Weight, cushion.Width, cushion.Length, cushion.ManufacturerPartNumber, cushion.Gtin));
        // The lamp, which ProductMatchTests shows is left out when inactive products are not
        // wanted, is imported unpublished and hidden from individual listing.
        Assert.True(cushion.Published);
        var lamp = await ProductImport.ProductAsync(Host, "LAMP-BRASS");
        Assert.False(lamp.Published);
        Assert.False(lamp.VisibleIndividually);

        var slugs = await Host.RowsAsync<UrlRecord>();
        // Language 0 holds the default slug; the French slug carries the id of the language added
        // by ConfigureAsync.
        Assert.Contains(slugs, slug => slug.EntityName == nameof(Product) && slug.EntityId == cushion.Id && slug.Slug == "linen-cushion-cover" && slug.LanguageId == 0);
        Assert.Contains(slugs, slug => slug.EntityName == nameof(Product) && slug.EntityId == cushion.Id && slug.Slug == "housse-coussin-lin" && slug.LanguageId > 0);
        Assert.Contains(await Host.RowsAsync<LocalizedProperty>(), property => property.LocaleKeyGroup == nameof(Product)
            && property.EntityId == cushion.Id && property.LocaleKey == nameof(Product.Name) && property.LocaleValue == "Housse de coussin en lin");

        Assert.Equal(2, (await Host.RowsAsync<ProductPicture>()).Count(picture => picture.ProductId == cushion.Id));
        var categories = await Host.RowsAsync<Category>();
        Assert.Equal(["Living room"], (await Host.RowsAsync<ProductCategory>()).Where(mapping => mapping.ProductId == cushion.Id)
            .Select(mapping => categories.Single(category => category.Id == mapping.CategoryId).Name));
        var manufacturerId = (await Host.RowsAsync<ProductManufacturer>()).Single(mapping => mapping.ProductId == cushion.Id).ManufacturerId;
        Assert.Equal("Atelier Nord", (await Host.RowsAsync<Manufacturer>()).Single(manufacturer => manufacturer.Id == manufacturerId).Name);
        // The shop supplier becomes the product's vendor.
        Assert.Equal("Lin Provence", (await Host.RowsAsync<Vendor>()).Single(vendor => vendor.Id == cushion.VendorId).Name);
        Assert.Equal("FR Standard rate (20%)", (await Host.RowsAsync<TaxCategory>()).Single(category => category.Id == cushion.TaxCategoryId).Name);

        var tags = await Host.RowsAsync<ProductTag>();
        Assert.Equal(["linen"], (await Host.RowsAsync<ProductProductTagMapping>()).Where(mapping => mapping.ProductId == cushion.Id)
            .Select(mapping => tags.Single(tag => tag.Id == mapping.ProductTagId).Name));

        var vase = await ProductImport.ProductAsync(Host, "VASE-CER");
        var specifications = await Host.RowsAsync<ProductSpecificationAttribute>();
        var options = await Host.RowsAsync<SpecificationAttributeOption>();
        // A feature with a predefined value becomes an Option specification, while the height is
        // stored as custom text on a Height attribute.
        Assert.Equal(["Ceramic"], specifications.Where(item => item.ProductId == vase.Id && item.AttributeType == SpecificationAttributeType.Option)
            .Select(item => options.Single(option => option.Id == item.SpecificationAttributeOptionId).Name));
        var height = Assert.Single(specifications, item => item.ProductId == vase.Id && item.AttributeType == SpecificationAttributeType.CustomText);
        Assert.Equal("25 cm", height.CustomValue);
        Assert.Equal("Height", (await Host.RowsAsync<SpecificationAttribute>()).Single(attribute =>
            attribute.Id == options.Single(option => option.Id == height.SpecificationAttributeOptionId).SpecificationAttributeId).Name);

        var related = await Host.RowsAsync<RelatedProduct>();
        var giftSet = await ProductImport.ProductAsync(Host, "GIFT-SET");
        var candle = await ProductImport.ProductAsync(Host, "CANDLE-SOY");
        Assert.Equal([vase.Id], related.Where(item => item.ProductId1 == cushion.Id).Select(item => item.ProductId2));
        // The gift set lists two related products in this order: the candle, then the vase.
        Assert.Equal([candle.Id, vase.Id], related.Where(item => item.ProductId1 == giftSet.Id).Select(item => item.ProductId2));

        Assert.True(cushion.HasSampleDownload);
        // The cushion's attachment becomes its sample download; the candle has none.
        Assert.Equal(("size-guide", ".pdf"), (await Host.RowsAsync<Download>()).Where(download => download.Id == cushion.SampleDownloadId)
            .Select(download => (download.Filename, download.Extension)).Single());
        Assert.False(candle.HasSampleDownload);

        var attributes = await Host.RowsAsync<ProductAttribute>();
        var customization = attributes.Single(attribute => attribute.Name == PrestashopMigrationDefaults.CustomizationAttributeName);
        // Customization fields of the cushion become two mappings to the plugin's customization
        // attribute.
        Assert.Equal(2, (await Host.RowsAsync<ProductAttributeMapping>()).Count(mapping => mapping.ProductId == cushion.Id && mapping.ProductAttributeId == customization.Id));
    }

    [Fact]
    public async Task CombinationsBecomeAttributeValuesAndCombinationsWithTheirStockPricesAndPictures()
    {
        var cushion = await ProductImport.ProductAsync(Host, "CUSH-LIN");
        // Combinations switch the cushion to stock managed by attribute combination.
        Assert.Equal(ManageInventoryMethod.ManageStockByAttributes, cushion.ManageInventoryMethod);

        var attributes = await Host.RowsAsync<ProductAttribute>();
        var mappings = (await Host.RowsAsync<ProductAttributeMapping>()).Where(mapping => mapping.ProductId == cushion.Id).ToList();
        var values = await Host.RowsAsync<ProductAttributeValue>();
        // Joins the cushion's mapping for the named attribute to that mapping's values, in stored
        // order.
        string Values(string attribute) => string.Join(",", values.Where(value => value.ProductAttributeMappingId == mappings.Single(mapping =>
            mapping.ProductAttributeId == attributes.Single(item => item.Name == attribute).Id).Id).Select(value => value.Name));
        Assert.Equal("S,M", Values("Size"));
        Assert.Equal("Sand,Blue", Values("Color"));
        Assert.Equal("#C2B280", values.Single(value => value.Name == "Sand").ColorSquaresRgb);
        Assert.True(values.Single(value => value.Name == "S").IsPreSelected);

        var combinations = (await Host.RowsAsync<ProductAttributeCombination>()).Where(combination => combination.ProductId == cushion.Id)
            .OrderBy(combination => combination.Id).ToList();
        // Combinations keep their SKU and stock; only the second has its own price of 34.90, and
        // the first has no overridden price.
        Assert.Equal([("CUSH-LIN-S-SAND", 12, (decimal?)null), ("CUSH-LIN-M-BLUE", 8, 34.90m)],
            combinations.Select(combination => (combination.Sku, combination.StockQuantity, combination.OverriddenPrice)));
        // AttributesXml holds value ids as strings, so they are compared through ToString against
        // the value rows.
        var parsed = Nop.Services.Catalog.ProductAttributeParser.ParseValues(combinations[1].AttributesXml).Select(item => item.Value).ToList();
        Assert.Equal(["M", "Blue"], parsed.Select(id => values.Single(value => value.Id.ToString() == id).Name));

        var pictures = (await Host.RowsAsync<ProductPicture>()).Where(picture => picture.ProductId == cushion.Id).ToList();
        var combinationPictures = await Host.RowsAsync<ProductAttributeCombinationPicture>();
        // Each combination links to exactly one picture, and that picture is one of the cushion's
        // own pictures.
        Assert.All(combinations, combination => Assert.Single(combinationPictures, picture =>
            picture.ProductAttributeCombinationId == combination.Id && pictures.Any(item => item.PictureId == picture.PictureId)));
    }

    [Fact]
    public async Task SpecificPricesBecomeTierPricesAndTheOnesThatCannotBeRepresentedAreSkipped()
    {
        var cushion = await ProductImport.ProductAsync(Host, "CUSH-LIN");
        var candle = await ProductImport.ProductAsync(Host, "CANDLE-SOY");
        var tierPrices = await Host.RowsAsync<TierPrice>();

        // 10 % off for one unit until 2030, and 15 % off from three candles; the price of one customer, the
        // expired sale and the group price of a group not imported yet are not imported
        var dated = Assert.Single(tierPrices, price => price.ProductId == cushion.Id);
        // 29.90 less 10 % gives 26.91 for a quantity of one, ending in 2030.
        Assert.Equal((1, 26.91m, 2030), (dated.Quantity, dated.Price, dated.EndDateTimeUtc?.Year));
        var quantity = Assert.Single(tierPrices, price => price.ProductId == candle.Id);
        // 12.5 less 15 % gives 10.625 from three units, with no end date.
        Assert.Equal((3, 10.625m, (DateTime?)null), (quantity.Quantity, quantity.Price, quantity.EndDateTimeUtc));
        Assert.Equal(2, tierPrices.Count);
        // The candle's base price stays 12.5 with no old price, since its discount became a tier
        // price.
        Assert.Equal((12.5m, 0m), (candle.Price, candle.OldPrice));

        var maps = await Host.RowsAsync<MigrationMap>();
        // Each tier price is tracked by exactly one map row of type TierPrice.
        Assert.All(tierPrices, price => Assert.Single(maps, map => map.EntityType == PrestashopEntityType.TierPrice
            && map.NopEntityName == nameof(TierPrice) && map.NopEntityId == price.Id));
    }
}

public class ProductChangeTests
{
    [Fact]
    public async Task AChangedPriceAndANewSaleInTheFileUpdateOnlyTheirProducts()
    {
        // The host outlives both shop processes, so the second run finds the maps and products of
        // the first.
        await using var host = await TestHost.StartAsync();
        await using (var shop = await PrestashopStandIn.StartAsync())
        {
            await ProductImport.ConfigureAsync(host, shop);
            // Only Products is imported here; RunAsync picks that step out of the run.
            await ProductImport.RunAsync(host, [MigrationStepType.Products]);
        }

        var data = PrestashopStandIn.ReadDataFile();
        var resources = data["resources"]!;
        var candleRow = resources["products"]!.AsArray().Single(row => row!["reference"]!.ToString() == "CANDLE-SOY")!;
        // Both changes apply to the candle row, which is found by its reference.
        candleRow["price"] = "14.000000";
        // sold as a download from now on
        candleRow["is_virtual"] = "1";
        // 20 % off the vase from 2024 on, with no end
        var sale = resources["specific_prices"]![0]!.DeepClone().AsObject();
        // The cloned sale copies the first specific price and is retargeted at product 2 with a 20
        // % reduction.
        sale["id"] = 6;
        sale["id_product"] = "2";
        sale["to"] = "0000-00-00 00:00:00";
        sale["reduction"] = "0.200000";
        resources["specific_prices"]!.AsArray().Add(sale);

        await using (var changed = await PrestashopStandIn.StartAsync(data))
        {
            // French was already added on this host by the first configure.
            await ProductImport.ConfigureAsync(host, changed, addFrench: false);
            var step = await ProductImport.RunAsync(host, [MigrationStepType.Products]);
            // The candle and the vase are updated and the other three are skipped; nothing is
            // created.
            Assert.Equal((2, 3, 0), (step.Updated, step.Skipped, step.Succeeded));
        }

        var candle = await ProductImport.ProductAsync(host, "CANDLE-SOY");
        // A virtual product is imported with shipping turned off.
        Assert.Equal((14m, false), (candle.Price, candle.IsShipEnabled));
        // The candle's 15 % tier price follows the new price: 14 less 15 % is 11.90.
        Assert.Equal(11.90m, Assert.Single(await host.RowsAsync<TierPrice>(), price => price.ProductId == candle.Id).Price);
        var vase = await ProductImport.ProductAsync(host, "VASE-CER");
        // The open-ended sale becomes the price itself: 45 less 20 % is 36, with 45 kept as
        // OldPrice.
        Assert.Equal((36m, 45m), (vase.Price, vase.OldPrice));
    }
}

public class ProductMatchTests
{
    [Fact]
    public async Task AProductWithTheSameSkuIsUpdatedInsteadOfCreatedAndInactiveProductsFollowTheSetting()
    {
        await using var shop = await PrestashopStandIn.StartAsync();
        await using var host = await TestHost.StartAsync();
        await ProductImport.ConfigureAsync(host, shop);
        // Inserted before the run with a different name and price, so that the overwrite is
        // visible.
        var existing = new Product { Name = "Vase (shop)", Sku = "VASE-CER", Price = 1m, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow };
        await host.WithScopeAsync(async provider =>
        {
            await provider.GetRequiredService<IRepository<Product>>().InsertAsync(existing);
            return true;
        });

        // Both changes apply to this run only and are not stored.
        var step = await ProductImport.RunAsync(host, [MigrationStepType.Products], settings =>
        {
            settings.MatchExistingProductsBy = MatchExistingProductsBy.Sku;
            settings.ImportInactiveProducts = false;
        });

        // Four of the five products are handled, since the inactive lamp is left out; adding
        // Succeeded and Updated counts the vase whichever way it is recorded.
        Assert.Equal((4, 0), (step.Succeeded + step.Updated, step.Failed));
        var products = await host.RowsAsync<Product>();
        Assert.Equal(4, products.Count);
        Assert.DoesNotContain(products, product => product.Sku == "LAMP-BRASS");
        var vase = Assert.Single(products, product => product.Sku == "VASE-CER");
        // The existing row keeps its id but takes the shop's name and price; existing.Id is read
        // after the insert has set it.
        Assert.Equal((existing.Id, "Ceramic vase", 45m), (vase.Id, vase.Name, vase.Price));
        // Its map row marks the product as not created by the plugin, since it existed before the
        // run.
        Assert.False(Assert.Single(await host.RowsAsync<MigrationMap>(), map => map.EntityType == PrestashopEntityType.Product
            && map.NopEntityId == existing.Id).CreatedByPlugin);
    }
}
