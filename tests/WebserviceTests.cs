/*
 * Tests of connection checking, paged and filtered reads, and error handling against a
 * PrestashopStandIn. WebserviceFixture is shared through IClassFixture, so all tests in
 * WebserviceTests use one host and one shop. WithAsync loads the settings for store 0 in a fresh
 * scope and points them at the shop's URL and key, or at a key it is given. It then passes them to
 * the test's action and does not save them. Expected values come from the shop's own rows via Rows
 * and Data, so the assertions follow whatever the data file holds.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Tests;

/// <summary>One host and one PrestaShop stand-in for the webservice tests.</summary>
public sealed class WebserviceFixture : IAsyncLifetime
{
    /// <summary>
    /// Both properties stay null until InitializeAsync runs.
    /// </summary>
    public TestHost Host { get; private set; }
    public PrestashopStandIn Shop { get; private set; }

    /// <summary>
    /// The shop starts before the host, and DisposeAsync releases them in reverse order.
    /// </summary>
    public async Task InitializeAsync()
    {
        Shop = await PrestashopStandIn.StartAsync();
        Host = await TestHost.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await Host.DisposeAsync();
        await Shop.DisposeAsync();
    }
}

public class WebserviceTests(WebserviceFixture fixture) : IClassFixture<WebserviceFixture>
{
    /// <summary>
    /// A null key means the shop's real key; the tests that expect a refusal pass a wrong one here.
    /// </summary>
    private Task<T> WithAsync<T>(Func<IServiceProvider, PrestashopMigrationSettings, Task<T>> action, string key = null) =>
        fixture.Host.WithScopeAsync(async provider =>
        {
            var settings = await provider.GetRequiredService<MigrationSettingsService>().LoadAsync(0);
            settings.StoreUrl = fixture.Shop.BaseUrl;
            settings.WebserviceKey = key ?? fixture.Shop.Key;
            return await action(provider, settings);
        });

    /// <summary>
    /// For a JSON string value, ToString gives the bare text, so fields compare as strings such as
    /// "1"; a missing field yields null.
    /// </summary>
    private static string Text(JsonObject row, string field) => row[field]?.ToString();

    [Fact]
    public async Task CheckConnectionReportsTheShopAndTheCountsOfTheDataFile()
    {
        var result = await WithAsync((provider, settings) =>
            provider.GetRequiredService<MigrationSettingsService>().CheckConnectionAsync(settings, 0, CancellationToken.None));

        var shop = fixture.Shop;
        // Configuration takes the first row with the given name and an empty id_shop value.
        string Configuration(string name) => Text(shop.Rows("configurations").First(row => Text(row, "name") == name && Text(row, "id_shop") == ""), "value");
        // Without a predicate, Count counts every row of the resource.
        int Count(string resource, Func<JsonObject, bool> where = null) => shop.Rows(resource).Count(where ?? (_ => true));

        Assert.True(result.Success, result.Error);
        Assert.Equal(Configuration("PS_SHOP_NAME"), result.ShopName);
        Assert.Equal(Configuration("PS_VERSION_DB"), result.Version);
        Assert.Equal(shop.Rows("languages").Select(row => Text(row, "iso_code")), result.Languages.Select(language => language.IsoCode));
        // The expected currency is the one whose id equals the PS_CURRENCY_DEFAULT configuration
        // value, reported by its iso_code.
        Assert.Equal(Text(shop.Rows("currencies").First(row => Text(row, "id") == Configuration("PS_CURRENCY_DEFAULT")), "iso_code"), result.CurrencyCode);
        // Served resources are the keys of the data file's resources object plus images. The
        // expected missing list is RequiredResources, in order, minus those.
        var served = shop.Data["resources"]!.AsObject().Select(resource => resource.Key).Append("images").ToHashSet();
        Assert.Equal(PrestashopMigrationDefaults.RequiredResources.Where(resource => !served.Contains(resource)), result.MissingRequiredResources);

        // install defaults: active tax rule groups, customers not deleted, cart rules of no customer
        Assert.Equal(new int?[]
        {
            Count("tax_rule_groups", row => Text(row, "active") == "1"), Count("manufacturers"), Count("suppliers"), Count("categories"),
            Count("product_features"), Count("product_options"), Count("products"), Count("combinations"), Count("stock_availables"),
            Count("groups"), Count("customers", row => Text(row, "deleted") == "0"), Count("cart_rules", row => Text(row, "id_customer") == "0"),
            Count("orders"), Count("cms")
        }, result.Counts.Select(count => count.Count));
        Assert.All(result.Counts, count => Assert.Null(count.Error));

        // the settings page shows each count, and a resource the key may not read as missing
        var data = PrestashopStandIn.ReadDataFile();
        data["denied"]!.AsArray().Add("cms");
        await using var denying = await PrestashopStandIn.StartAsync(data);
        var page = await SettingsPageTests.PostFormAsync(fixture.Host, "check-connection", ("StoreUrl", denying.BaseUrl), ("WebserviceKey", denying.Key));
        // The refused CmsPages row must show an empty count cell and some error text in the third
        // cell. Every other row must show its count and an empty third cell.
        foreach (var count in result.Counts)
            Assert.Matches(count.StepType == MigrationStepType.CmsPages
                ? $"<tr><td>{Regex.Escape(count.Name)}</td><td></td><td>[^<]+</td></tr>"
                : $"<tr><td>{Regex.Escape(count.Name)}</td><td>{count.Count}</td><td></td></tr>", page);
        Assert.Matches("id=\"missing-recommended\">[^<]*\\bcms\\b", page);
    }

    [Fact]
    public async Task CheckConnectionWithAWrongKeySaysTheKeyIsRefused()
    {
        // A well-formed but unknown key must be reported as an authentication failure rather than
        // a generic error.
        var result = await WithAsync((provider, settings) =>
            provider.GetRequiredService<MigrationSettingsService>().CheckConnectionAsync(settings, 0, CancellationToken.None),
            key: "WRONGKEYWRONGKEYWRONGKEYWRONGKEY");

        Assert.False(result.Success);
        Assert.StartsWith("Authentication failed", result.Error);
    }

    [Fact]
    public async Task PagesSmallerThanTheRowCountReadEveryRowOnce()
    {
        var ids = await WithAsync(async (provider, settings) =>
        {
            var read = new List<long>();
            // The 2 is a page size smaller than the customer count. The test fails if any id is
            // read twice or skipped, and also if pages come back out of ascending id order.
            await foreach (var page in provider.GetRequiredService<IPrestashopSource>().ReadPagesAsync(settings, "customers", null, null, 2, 0, CancellationToken.None))
                read.AddRange(page.Items.Select(item => item.Id()));
            return read;
        });

        Assert.Equal(fixture.Shop.Rows("customers").Select(row => (long)row["id"]!).Order(), ids);
    }

    [Fact]
    public async Task AFilteredReadReturnsOnlyTheMatchingRows()
    {
        var ids = await WithAsync(async (provider, settings) =>
        {
            // With inactive customers excluded, the filters must keep only rows that are both not
            // deleted and active, in data file order.
            settings.ImportInactiveCustomers = false;
            var rows = await provider.GetRequiredService<IPrestashopSource>().GetAllAsync(settings, "customers",
                MigrationSettingsService.BuildCustomersFilters(settings), CancellationToken.None);
            return rows.Select(row => row.Id()).ToList();
        });

        Assert.Equal(fixture.Shop.Rows("customers")
            .Where(row => Text(row, "deleted") == "0" && Text(row, "active") == "1")
            .Select(row => (long)row["id"]!), ids);
    }

    [Fact]
    public async Task AnUnknownIdOrResourceIsNotFoundWithoutRows()
    {
        var (unknownId, unknownResource) = await WithAsync(async (provider, settings) =>
        {
            var client = provider.GetRequiredService<PrestashopWebserviceClient>();
            // Neither an unknown id nor an unknown resource counts as a failure. Both must come
            // back successful, flagged as not found and holding no items.
            return (await client.GetJsonAsync(settings, "products/999999", null, CancellationToken.None),
                await client.GetJsonAsync(settings, "no_such_resource", null, CancellationToken.None));
        });

        foreach (var response in new[] { unknownId, unknownResource })
        {
            Assert.True(response.IsSuccess, response.Error);
            Assert.True(response.IsNotFound);
            Assert.Empty(PrestashopWebserviceSource.GetItems(response.Root));
        }
    }

    [Fact]
    public async Task ARefusedKeyFailsADataReadAtOnce()
    {
        // A data read with a wrong key must return 401 and an authentication error straight away.
        var response = await WithAsync((provider, settings) =>
            provider.GetRequiredService<PrestashopWebserviceClient>().GetJsonAsync(settings, "products", null, CancellationToken.None),
            key: "WRONGKEYWRONGKEYWRONGKEYWRONGKEY");

        Assert.False(response.IsSuccess);
        Assert.Equal(401, response.StatusCode);
        Assert.StartsWith("Authentication failed", response.Error);
    }

    [Fact]
    public async Task AnErrorPageThatRepeatsTheRequestShowsTheKeyMasked()
    {
        // A separate minimal app answers every request with 400 and echoes its query string, on a
        // free local port. This lets the test see what the client sent.
        await using var errorPage = WebApplication.CreateBuilder().Build();
        errorPage.Urls.Add($"http://127.0.0.1:{TestHost.FreePort()}");
        errorPage.Run(context =>
        {
            context.Response.StatusCode = 400;
            return context.Response.WriteAsync("Bad request: " + context.Request.QueryString);
        });
        await errorPage.StartAsync();

        var response = await WithAsync((provider, settings) =>
        {
            settings.StoreUrl = errorPage.Urls.Single();
            // With the key in the query string, the echoed error would carry the key. The client
            // must mask it, so the error holds MaskKey's form and never the raw key.
            settings.UseKeyInQueryString = true;
            return provider.GetRequiredService<PrestashopWebserviceClient>().GetJsonAsync(settings, "products", null, CancellationToken.None);
        });

        Assert.Equal(400, response.StatusCode);
        Assert.Contains("Bad request: ?output_format=JSON&ws_key=" + PrestashopWebserviceClient.MaskKey(fixture.Shop.Key), response.Error);
        Assert.DoesNotContain(fixture.Shop.Key, response.Error);
    }
}
