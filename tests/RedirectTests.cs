using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Tests;

public class RedirectTests : IClassFixture<RedirectTests.ImportedShop>
{
    /// <summary>Both stand-ins, with the catalogue, the CMS pages and the redirects imported once.</summary>
    public sealed class ImportedShop : IAsyncLifetime
    {
        public TestHost Host { get; private set; }
        public PrestashopStandIn Shop { get; private set; }

        public async Task InitializeAsync()
        {
            Shop = await PrestashopStandIn.StartAsync();
            Host = await TestHost.StartAsync();
            await ChangeSettingsAsync(settings =>
            {
                settings.StoreUrl = Shop.BaseUrl;
                settings.WebserviceKey = Shop.Key;
                settings.MaterializeEntityRedirects = true;
            });

            var run = await Host.RunAsync([MigrationStepType.Manufacturers, MigrationStepType.Suppliers, MigrationStepType.Categories,
                MigrationStepType.Products, MigrationStepType.CmsPages, MigrationStepType.Redirects], Shop.BaseUrl);
            Assert.Equal(MigrationRunStatus.Completed, run.Status);
        }

        public Task ChangeSettingsAsync(Action<PrestashopMigrationSettings> change) => Host.WithScopeAsync(async provider =>
        {
            var settings = await provider.GetRequiredService<MigrationSettingsService>().LoadAsync(0);
            change(settings);
            await provider.GetRequiredService<ISettingService>().SaveSettingAsync(settings);
            return 0;
        });

        public async Task DisposeAsync()
        {
            await Host.DisposeAsync();
            await Shop.DisposeAsync();
        }
    }

    private readonly ImportedShop _shop;

    public RedirectTests(ImportedShop shop)
    {
        _shop = shop;
    }

    private Task<HttpResponseMessage> GetAsync(string url) => _shop.Host.Client.GetAsync(url);

    [Fact]
    public async Task RedirectsStepMaterializesEntityRedirectsUnderTheEntityNamesTheStepsWrite()
    {
        var rows = (await _shop.Host.RowsAsync<MigrationRedirect>()).Where(row => row.NopEntityId > 0).ToDictionary(row => row.SourcePath);

        Assert.Equal(("Category", "/living-room"), (rows["/category/3-living-room"].NopEntityName, rows["/category/3-living-room"].TargetUrl));
        Assert.Equal(("Product", "/soy-candle"), (rows["/product/4-soy-candle"].NopEntityName, rows["/product/4-soy-candle"].TargetUrl));
        Assert.Equal(("Topic", "/delivery"), (rows["/page/1-delivery"].NopEntityName, rows["/page/1-delivery"].TargetUrl));
        Assert.Equal(("Manufacturer", "/atelier-nord"), (rows["/brand/1-atelier-nord"].NopEntityName, rows["/brand/1-atelier-nord"].TargetUrl));
        Assert.Equal(("Vendor", "/lin-provence"), (rows["/supplier/1-lin-provence"].NopEntityName, rows["/supplier/1-lin-provence"].TargetUrl));
    }

    [Theory]
    [InlineData("/en/living-room/1-linen-cushion-cover.html", "/linen-cushion-cover")]
    [InlineData("/fr/5-bougies", "/candles")]
    [InlineData("/index.php?id_product=2&controller=product", "/ceramic-vase?id_product=2&controller=product")]
    [InlineData("/en/content/1-delivery", "/delivery")]
    [InlineData("/en/brand/1-atelier-nord", "/atelier-nord")]
    [InlineData("/en/3-living-room?page=2&utm_source=mail", "/living-room?utm_source=mail")]
    public async Task OldPrestashopUrlsAnswerOnePermanentRedirectToTheImportedEntity(string oldUrl, string location)
    {
        var response = await GetAsync(oldUrl);

        Assert.Equal(301, (int)response.StatusCode);
        Assert.Equal(location, response.Headers.Location?.OriginalString);
    }

    [Theory]
    [InlineData("/linen-cushion-cover")]
    [InlineData("/en/nothing-here")]
    [InlineData("/about-us")]
    [InlineData("/css/theme.css")]
    public async Task NopUrlsUnknownUrlsSameUrlRulesAndReservedPathsPassThrough(string url)
    {
        var response = await GetAsync(url);

        Assert.Null(response.Headers.Location);
    }

    [Fact]
    public async Task PostsPassThroughAndStatusAndDisabledRedirectsFollowTheSettings()
    {
        const string oldUrl = "/en/living-room/1-linen-cushion-cover.html";
        Assert.Null((await _shop.Host.Client.PostAsync(oldUrl, null)).Headers.Location);

        try
        {
            await _shop.ChangeSettingsAsync(settings => (settings.RedirectStatusCode, settings.RedirectPreserveQueryString) = (302, false));
            var response = await GetAsync("/index.php?id_product=2");
            Assert.Equal((302, "/ceramic-vase"), ((int)response.StatusCode, response.Headers.Location?.OriginalString));

            await _shop.ChangeSettingsAsync(settings => settings.RedirectsEnabled = false);
            Assert.Null((await GetAsync(oldUrl)).Headers.Location);
        }
        finally
        {
            await _shop.ChangeSettingsAsync(settings =>
                (settings.RedirectsEnabled, settings.RedirectStatusCode, settings.RedirectPreserveQueryString) = (true, 301, true));
        }
    }
}
