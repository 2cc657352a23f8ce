using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Tests;

public class CartRuleCmsPageTests
{
    /// <summary>Starts both stand-ins with the shop's connection saved (and the settings changed as asked).</summary>
    private static async Task<(TestHost Host, PrestashopStandIn Shop)> StartAsync(Action<PrestashopMigrationSettings> change = null)
    {
        var shop = await PrestashopStandIn.StartAsync();
        var host = await TestHost.StartAsync();
        await host.WithScopeAsync(async provider =>
        {
            var settings = await provider.GetRequiredService<MigrationSettingsService>().LoadAsync(0);
            settings.StoreUrl = shop.BaseUrl;
            settings.WebserviceKey = shop.Key;
            // The caller's change runs before the save, so its edits are stored along with the
            // connection.
            change?.Invoke(settings);
            await provider.GetRequiredService<ISettingService>().SaveSettingAsync(settings);
            return 0;
        });

        return (host, shop);
    }

    /// <summary>Runs an import of one step through the job runner and returns the step when the run ends.</summary>
    private static async Task<MigrationStep> RunAsync(TestHost host, PrestashopStandIn shop, MigrationStepType stepType)
    {
        var run = await host.RunAsync([stepType], shop.BaseUrl);
        // The run's status is asserted first, so a failed run reports its status instead of making
        // the Single below fail with no clear reason.
        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        // The run id is part of the filter because tests that run a step twice leave one step row
        // per run.
        return (await host.RowsAsync<MigrationStep>()).Single(step => step.RunId == run.Id && step.StepType == stepType);
    }

    [Fact]
    public async Task CartRulesImportAsDiscountsOnceWithoutTheCustomerSpecificRule()
    {
        var (host, shop) = await StartAsync();
        await using var _ = shop;
        await using var __ = host;

        var step = await RunAsync(host, shop, MigrationStepType.CartRules);
        // The customer-specific rule is not even extracted by default. The map holds cart_rules 1,
        // 2 and 4, so the rule left out is cart_rules/3.
        Assert.Equal((3, 3, 0), (step.Extracted, step.Succeeded, step.Failed));

        var maps = (await host.RowsAsync<MigrationMap>()).Where(map => map.EntityType == PrestashopEntityType.CartRule).ToList();
        Assert.Equal(new[] { "cart_rules/1", "cart_rules/2", "cart_rules/4" }, maps.Select(map => map.PrestashopId).Order());
        Assert.All(maps, map => Assert.Equal(nameof(Discount), map.NopEntityName));

        var discounts = (await host.RowsAsync<Discount>()).ToDictionary(discount => discount.CouponCode);
        Assert.Equal(new[] { "FREESHIP", "SUMMER23", "WELCOME10" }, discounts.Keys.Order());
        Assert.Equal((DiscountType.AssignedToOrderSubTotal, true, 10m), (discounts["WELCOME10"].DiscountType, discounts["WELCOME10"].UsePercentage, discounts["WELCOME10"].DiscountPercentage));
        Assert.Equal((DiscountType.AssignedToShipping, 100m), (discounts["FREESHIP"].DiscountType, discounts["FREESHIP"].DiscountPercentage));
        Assert.Equal((DiscountLimitationType.NTimesPerCustomer, 100), (discounts["FREESHIP"].DiscountLimitation, discounts["FREESHIP"].LimitationTimes));
        Assert.False(discounts["SUMMER23"].IsActive);
        Assert.Equal(new DateTime(2023, 8, 31, 21, 59, 59), discounts["SUMMER23"].EndDateUtc);

        step = await RunAsync(host, shop, MigrationStepType.CartRules);
        // Nothing changed since the first run, so all three rules are extracted again and all
        // three are skipped, with none added or updated.
        Assert.Equal((3, 0, 0, 3), (step.Extracted, step.Succeeded, step.Updated, step.Skipped));
    }

    [Fact]
    public async Task CustomerSpecificCartRulesImportWhenTheSettingsAllowThem()
    {
        var (host, shop) = await StartAsync(settings => settings.ImportCustomerSpecificCartRules = true);
        await using var _ = shop;
        await using var __ = host;

        var step = await RunAsync(host, shop, MigrationStepType.CartRules);

        // With ImportCustomerSpecificCartRules on, the fourth rule is extracted and imported too.
        Assert.Equal((4, 4), (step.Extracted, step.Succeeded));
        var voucher = Assert.Single(await host.RowsAsync<Discount>(), discount => discount.CouponCode == "MARIE5");
        // MARIE5 is a fixed amount of 5 that can be used once in total (NTimesOnly with 1), not a
        // percentage.
        Assert.Equal((false, 5m, DiscountLimitationType.NTimesOnly, 1), (voucher.UsePercentage, voucher.DiscountAmount, voucher.DiscountLimitation, voucher.LimitationTimes));
    }

    [Fact]
    public async Task CmsPagesImportAsTopicsOnceAndInactivePagesAsTheSettingsSay()
    {
        var (host, shop) = await StartAsync();
        await using var _ = shop;
        await using var __ = host;

        var step = await RunAsync(host, shop, MigrationStepType.CmsPages);
        Assert.Equal((3, 3, 0), (step.Extracted, step.Succeeded, step.Failed));

        var topics = (await host.RowsAsync<Topic>()).ToDictionary(topic => topic.Title);
        var delivery = topics["Delivery"];
        Assert.Equal(("Delivery terms", "How and when we ship", "delivery, shipping"), (delivery.MetaTitle, delivery.MetaDescription, delivery.MetaKeywords));
        Assert.Equal(PrestashopMigrationDefaults.CmsTopicSystemNamePrefix + "delivery", delivery.SystemName);
        Assert.Equal(1, delivery.TopicTemplateId);
        Assert.StartsWith("<h2>Shipments</h2>", delivery.Body);
        // With the default settings, the inactive page is still imported, as an unpublished topic.
        Assert.False(topics["Our story (draft)"].Published);
        Assert.Contains(await host.RowsAsync<UrlRecord>(), record => record.EntityName == nameof(Topic) && record.EntityId == delivery.Id && record.Slug == "delivery");
        // Each map's PrestaShop id is "cms/" followed by the page's numeric id.
        Assert.All((await host.RowsAsync<MigrationMap>()).Where(map => map.EntityType == PrestashopEntityType.CmsPage),
            map => Assert.Equal((nameof(Topic), "cms/" + map.PrestashopNumericId), (map.NopEntityName, map.PrestashopId)));

        step = await RunAsync(host, shop, MigrationStepType.CmsPages);
        Assert.Equal((3, 0, 0, 3), (step.Extracted, step.Succeeded, step.Updated, step.Skipped));

        // After ImportInactiveCmsPages is turned off, the next run stages the inactive page as
        // skipped instead of importing it.
        await host.WithScopeAsync(async provider =>
        {
            var settings = await provider.GetRequiredService<MigrationSettingsService>().LoadAsync(0);
            settings.ImportInactiveCmsPages = false;
            await provider.GetRequiredService<ISettingService>().SaveSettingAsync(settings);
            return 0;
        });
        await RunAsync(host, shop, MigrationStepType.CmsPages);
        var staged = await host.RowsAsync<MigrationStaging>();
        // Contains is used because staging rows from earlier runs may also exist. Only the skipped
        // row with its reason is checked.
        Assert.Contains(staged, row => row.PrestashopId == "cms/3" && row.Status == StagingStatus.Skipped && row.Error == "inactive CMS page");
    }

    [Fact]
    public async Task ACmsPageWhoseTopicAlreadyExistsIsImportedIntoItWithoutOwningIt()
    {
        var (host, shop) = await StartAsync();
        await using var _ = shop;
        await using var __ = host;
        // The topic is given the system name that the import derives for the Delivery page
        // (cms/1), so the import finds it instead of creating a new topic.
        var existing = new Topic { SystemName = PrestashopMigrationDefaults.CmsTopicSystemNamePrefix + "delivery", Title = "Delivery (store)", Published = true };
        await host.WithScopeAsync(async provider =>
        {
            await provider.GetRequiredService<IRepository<Topic>>().InsertAsync(existing);
            return 0;
        });

        await RunAsync(host, shop, MigrationStepType.CmsPages);

        var map = Assert.Single(await host.RowsAsync<MigrationMap>(), map => map.PrestashopId == "cms/1");
        // CreatedByPlugin is false because the map points at a topic that was found, not created.
        // The title is still overwritten with the page's title, as the next assertion shows.
        Assert.Equal((existing.Id, false), (map.NopEntityId, map.CreatedByPlugin));
        Assert.Equal("Delivery", (await host.RowsAsync<Topic>()).Single(topic => topic.Id == existing.Id).Title);
    }
}
