/*
 * Tests the redirect feature against one shop imported once for the whole class. The ImportedShop
 * fixture starts a PrestashopStandIn and a TestHost, points the plugin settings at the shop, and
 * imports the catalogue, CMS pages and redirects in a single run. The tests then use that state in
 * four ways: they read the stored MigrationRedirect rows, send old URLs through the host client,
 * call MigrationRedirectService directly, and drive the admin redirect page with its antiforgery
 * token. The fixture is shared, so any test that changes settings, slugs or rows puts them back in
 * a finally block or deletes what it added.
 */
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Seo;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Tests;

/// <summary>
/// IClassFixture gives every test in this class the same ImportedShop instance, so the import cost
/// is paid once.
/// </summary>
public class RedirectTests : IClassFixture<RedirectTests.ImportedShop>
{
    /// <summary>Both stand-ins, with the catalogue, the CMS pages and the redirects imported once.</summary>
    public sealed class ImportedShop : IAsyncLifetime
    {
        public TestHost Host { get; private set; }
        public PrestashopStandIn Shop { get; private set; }

        public async Task InitializeAsync()
        {
            // The shop is started before the host because its BaseUrl and Key are written into the
            // settings before any run.
            Shop = await PrestashopStandIn.StartAsync();
            Host = await TestHost.StartAsync();
            await ChangeSettingsAsync(settings =>
            {
                settings.StoreUrl = Shop.BaseUrl;
                settings.WebserviceKey = Shop.Key;
                // With this flag on, the Redirects step writes one row per imported entity, which
                // the first test checks.
                settings.MaterializeEntityRedirects = true;
            });

            // Redirects is listed after the steps that create the manufacturers, suppliers,
            // categories, products and topics its rows point to.
            var run = await Host.RunAsync([MigrationStepType.Manufacturers, MigrationStepType.Suppliers, MigrationStepType.Categories,
                MigrationStepType.Products, MigrationStepType.CmsPages, MigrationStepType.Redirects], Shop.BaseUrl);
            // A failed import fails here, during fixture setup, so every test in the class fails
            // with it.
            Assert.Equal(MigrationRunStatus.Completed, run.Status);
        }

        /// <summary>
        /// Loads the store-0 settings through MigrationSettingsService in a fresh scope, applies
        /// the change and saves them through ISettingService; the 0 result only satisfies
        /// WithScopeAsync's generic return type.
        /// </summary>
        public Task ChangeSettingsAsync(Action<PrestashopMigrationSettings> change) => Host.WithScopeAsync(async provider =>
        {
            var settings = await provider.GetRequiredService<MigrationSettingsService>().LoadAsync(0);
            change(settings);
            await provider.GetRequiredService<ISettingService>().SaveSettingAsync(settings);
            return 0;
        });

        public async Task DisposeAsync()
        {
            // The host is stopped before the shop it was importing from.
            await Host.DisposeAsync();
            await Shop.DisposeAsync();
        }
    }

    private readonly ImportedShop _shop;

    public RedirectTests(ImportedShop shop)
    {
        _shop = shop;
    }

    /// <summary>
    /// The host client does not follow redirects, so the first response's status and Location
    /// header can be checked.
    /// </summary>
    private Task<HttpResponseMessage> GetAsync(string url) => _shop.Host.Client.GetAsync(url);

    [Fact]
    public async Task RedirectsStepMaterializesEntityRedirectsUnderTheEntityNamesTheStepsWrite()
    {
        // Only rows tied to an imported entity (NopEntityId > 0) are kept, keyed by source path;
        // ToDictionary throws if two such rows share a path.
        var rows = (await _shop.Host.RowsAsync<MigrationRedirect>()).Where(row => row.NopEntityId > 0).ToDictionary(row => row.SourcePath);

        // Each check pairs the entity name the row records with its target slug, e.g. a brand row
        // is recorded as "Manufacturer" and a supplier row as "Vendor".
        Assert.Equal(("Category", "/living-room"), (rows["/category/3-living-room"].NopEntityName, rows["/category/3-living-room"].TargetUrl));
        Assert.Equal(("Product", "/soy-candle"), (rows["/product/4-soy-candle"].NopEntityName, rows["/product/4-soy-candle"].TargetUrl));
        Assert.Equal(("Topic", "/delivery"), (rows["/page/1-delivery"].NopEntityName, rows["/page/1-delivery"].TargetUrl));
        Assert.Equal(("Manufacturer", "/atelier-nord"), (rows["/brand/1-atelier-nord"].NopEntityName, rows["/brand/1-atelier-nord"].TargetUrl));
        Assert.Equal(("Vendor", "/lin-provence"), (rows["/supplier/1-lin-provence"].NopEntityName, rows["/supplier/1-lin-provence"].TargetUrl));
    }

    /// <summary>
    /// The cases cover a product URL under a category with .html, a category under another language
    /// prefix, an index.php query, a CMS page, a brand, and a query whose page parameter is dropped
    /// while utm_source is kept.
    /// </summary>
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

        // 301 is the status the settings hold, which the settings test restores to 301 when it
        // finishes.
        Assert.Equal(301, (int)response.StatusCode);
        Assert.Equal(location, response.Headers.Location?.OriginalString);
    }

    /// <summary>
    /// The paths cover an imported product's own slug, an unknown old path, /about-us and a
    /// stylesheet path.
    /// </summary>
    [Theory]
    [InlineData("/linen-cushion-cover")]
    [InlineData("/en/nothing-here")]
    [InlineData("/about-us")]
    [InlineData("/css/theme.css")]
    public async Task NopUrlsUnknownUrlsSameUrlRulesAndReservedPathsPassThrough(string url)
    {
        var response = await GetAsync(url);

        // Only the missing Location header is checked, so any status without a redirect passes.
        Assert.Null(response.Headers.Location);
    }

    [Fact]
    public async Task TheSuppliersPathGoesToTheListOfTheSupplierModeWithOrWithoutItsRow()
    {
        // Over HTTP, /suppliers goes to the vendor list.
        Assert.Equal("/vendor/all", (await GetAsync("/suppliers")).Headers.Location?.OriginalString);

        // ResolvePatternAsync is called directly for store 1, bypassing the middleware, to show
        // the same target for /suppliers and a separate target for /browselist.
        var targets = await _shop.Host.WithScopeAsync(async provider =>
        {
            var redirects = provider.GetRequiredService<MigrationRedirectService>();
            return ((await redirects.ResolvePatternAsync(1, "/suppliers"))?.TargetUrl, (await redirects.ResolvePatternAsync(1, "/browselist"))?.TargetUrl);
        });
        Assert.Equal(("/vendor/all", "/browselist-content"), targets);
    }

    [Fact]
    public async Task PostsPassThroughAndStatusAndDisabledRedirectsFollowTheSettings()
    {
        // The same URL that answers 301 to a GET must not redirect a POST.
        const string oldUrl = "/en/living-room/1-linen-cushion-cover.html";
        Assert.Null((await _shop.Host.Client.PostAsync(oldUrl, null)).Headers.Location);

        try
        {
            // The tuple assignment changes both settings in one save; the expected Location below
            // has no query because preserving it is now off.
            await _shop.ChangeSettingsAsync(settings => (settings.RedirectStatusCode, settings.RedirectPreserveQueryString) = (302, false));
            var response = await GetAsync("/index.php?id_product=2");
            Assert.Equal((302, "/ceramic-vase"), ((int)response.StatusCode, response.Headers.Location?.OriginalString));

            await _shop.ChangeSettingsAsync(settings => settings.RedirectsEnabled = false);
            Assert.Null((await GetAsync(oldUrl)).Headers.Location);
        }
        finally
        {
            // All three settings go back to the defaults the other tests expect, even when an
            // assertion above failed.
            await _shop.ChangeSettingsAsync(settings =>
                (settings.RedirectsEnabled, settings.RedirectStatusCode, settings.RedirectPreserveQueryString) = (true, 301, true));
        }
    }

    [Fact]
    public async Task RedirectPageListsAddsEditsRefusesDuplicatesTestsRefreshesAndDeletesRows()
    {
        var client = _shop.Host.Client;
        var page = await client.GetStringAsync("/Admin/PrestashopMigrationRedirect/List");
        // This text only shows while redirects are enabled, which relies on the restore in the
        // previous test.
        Assert.Contains("Redirects are enabled", page);
        // The antiforgery token is read from the page's hidden input, and every POST below appends
        // it.
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        Task<HttpResponseMessage> PostAsync(string action, params (string Name, string Value)[] fields) =>
            client.PostAsync("/Admin/PrestashopMigrationRedirect/" + action, new FormUrlEncodedContent(
                fields.Select(f => KeyValuePair.Create(f.Name, f.Value)).Append(KeyValuePair.Create("__RequestVerificationToken", token))));
        async Task<JsonNode> JsonAsync(string action, params (string, string)[] fields) =>
            JsonNode.Parse(await (await PostAsync(action, fields)).Content.ReadAsStringAsync());
        // RedirectList is asked for up to 100 rows at a time and answers JSON whose "data" array
        // holds the rows.
        async Task<List<JsonNode>> RowsAsync(params (string, string)[] filters) =>
            (await JsonAsync("RedirectList", filters.Append(("Length", "100")).ToArray()))["data"].AsArray().ToList();
        Task<HttpResponseMessage> SaveAsync(string action, int id, string sourcePath, string targetUrl) =>
            PostAsync(action, ("Id", id.ToString()), ("StoreId", "1"), ("SourcePath", sourcePath), ("TargetUrl", targetUrl), ("StatusCode", "0"), ("IsActive", "true"));

        // Filtering by the Product kind together with the search text "soy" must match exactly the
        // soy candle row.
        Assert.Equal("/soy-candle", Assert.Single(await RowsAsync(("KindId", ((int)RedirectKind.Product).ToString()), ("SearchText", "soy")))["targetUrl"].ToString());

        // A successful Create answers 302 back to the list, and the new rule applies to the next
        // GET at once.
        Assert.Equal(HttpStatusCode.Redirect, (await SaveAsync("Create", 0, "/old-promo.html", "/cart")).StatusCode);
        Assert.Equal("/cart", (await GetAsync("/old-promo.html")).Headers.Location?.OriginalString);
        var row = Assert.Single(await RowsAsync(("SearchText", "old-promo")));
        // Edit takes the row id from the list JSON; the new target is served on the next request.
        Assert.Equal(HttpStatusCode.Redirect, (await SaveAsync("Edit", (int)row["id"], "/old-promo.html", "/search")).StatusCode);
        Assert.Equal("/search", (await GetAsync("/old-promo.html")).Headers.Location?.OriginalString);
        // A path that differs only in case and a trailing slash is refused as a duplicate, and the
        // page shows the resource key of that message.
        var refused = await (await SaveAsync("Create", 0, "/OLD-promo.html/", "/cart")).Content.ReadAsStringAsync();
        Assert.Contains("Plugins.Misc.PrestashopMigrationToolkit.Redirects.SourcePathExists", refused);
        Assert.Single(await RowsAsync(("SearchText", "old-promo")));

        // TestPath resolves a path without a redirect and returns its target and status as JSON,
        // or found = false when nothing matches.
        var test = await JsonAsync("TestPath", ("TestPath", "/index.php?id_product=2"));
        Assert.Equal(("/ceramic-vase", 301), (test["targetUrl"].ToString(), (int)test["statusCode"]));
        Assert.False((bool)(await JsonAsync("TestPath", ("TestPath", "/en/nothing-here")))["found"]);

        // Changes an imported slug directly in the UrlRecord table, outside the plugin, to make
        // the stored redirect targets stale.
        async Task SetSlugAsync(string from, string to) => await _shop.Host.WithScopeAsync(async provider =>
        {
            var urlRecords = provider.GetRequiredService<IRepository<UrlRecord>>();
            var urlRecord = urlRecords.Table.Single(record => record.Slug == from);
            urlRecord.Slug = to;
            await urlRecords.UpdateAsync(urlRecord);
            return 0;
        });
        await SetSlugAsync("brass-table-lamp", "brass-lamp");
        try
        {
            // RefreshTargets rebuilds stored targets from the current slugs and reports how many
            // rows it changed.
            Assert.True((int)(await JsonAsync("RefreshTargets"))["updated"] >= 1);
            Assert.Equal("/brass-lamp", Assert.Single(await RowsAsync(("SearchText", "/product/5-")))["targetUrl"].ToString());
        }
        finally
        {
            // The slug and the targets are put back so the shared fixture keeps its original URLs.
            await SetSlugAsync("brass-lamp", "brass-table-lamp");
            await JsonAsync("RefreshTargets");
        }

        // DeleteSelected takes the ids as selectedIds; after it, the row is gone and the old path
        // no longer redirects.
        Assert.Equal(HttpStatusCode.OK, (await PostAsync("DeleteSelected", ("selectedIds", row["id"].ToString()))).StatusCode);
        Assert.Empty(await RowsAsync(("SearchText", "old-promo")));
        Assert.Null((await GetAsync("/old-promo.html")).Headers.Location);
    }
}
