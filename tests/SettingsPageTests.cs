/*
 * Tests the plugin configuration page through its real form. ReadFormAsync scrapes the form's
 * inputs and selects the way a browser would submit them. PostFormAsync replaces the named fields,
 * adds the clicked button and posts the result. LoadSettingsAsync reads back what was stored
 * through ISettingService. Each test starts its own TestHost with a new database, so each test
 * starts from the same stored settings.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Tests;

public class SettingsPageTests
{
    private const string PageUrl = "/Admin/PrestashopMigration/Configure";

    /// <summary>The fields the settings form posts as the page shows them (checked boxes, selected options).</summary>
    private static async Task<List<KeyValuePair<string, string>>> ReadFormAsync(TestHost host)
    {
        var page = await host.Client.GetStringAsync(PageUrl);
        // Singleline lets "." span line breaks, and the lazy match stops at the first closing form
        // tag after the settings form's opening tag.
        var form = Regex.Match(page, "<form method=\"post\" action=\"" + PageUrl + "\">(.*?)</form>", RegexOptions.Singleline).Groups[1].Value;
        // The leading space keeps "name" from matching inside another attribute such as data-name;
        // a missing attribute gives an empty string.
        string Attribute(string tag, string name) => WebUtility.HtmlDecode(Regex.Match(tag, $" {name}=\"([^\"]*)\"").Groups[1].Value);
        var fields = new List<KeyValuePair<string, string>>();
        // Unchecked checkboxes are skipped, as a browser skips them; every other input, hidden
        // ones included, is posted with its value.
        foreach (Match input in Regex.Matches(form, "<input [^>]*>"))
            if (Attribute(input.Value, "type") != "checkbox" || input.Value.Contains("checked=\"checked\""))
                fields.Add(new(Attribute(input.Value, "name"), Attribute(input.Value, "value")));
        foreach (Match select in Regex.Matches(form, "<select [^>]*>.*?</select>", RegexOptions.Singleline))
        {
            var options = Regex.Matches(select.Value, "<option [^>]*>").Select(option => option.Value).ToList();
            // A select posts its selected option, else its first option, else an empty value.
            var chosen = options.FirstOrDefault(option => option.Contains("selected=\"selected\"")) ?? options.FirstOrDefault() ?? string.Empty;
            fields.Add(new(Attribute(select.Value, "name"), Attribute(chosen, "value")));
        }
        return fields;
    }

    private static Task<string> SaveAsync(TestHost host, params (string Name, string Value)[] changes) =>
        PostFormAsync(host, "save", changes);

    /// <summary>Posts the settings form with the changes through the named submit button.</summary>
    internal static async Task<string> PostFormAsync(TestHost host, string button, params (string Name, string Value)[] changes)
    {
        var fields = await ReadFormAsync(host);
        foreach (var (name, value) in changes)
        {
            // RemoveAll drops every field with that name, e.g. a checkbox's paired hidden input,
            // so the change is the only value posted for it.
            fields.RemoveAll(field => field.Key == name);
            fields.Add(new(name, value));
        }
        // The clicked submit button is posted as a name=value pair, as a browser does, so the
        // controller can tell save from check-connection.
        fields.Add(new(button, button));
        var response = await host.Client.PostAsync(PageUrl, new FormUrlEncodedContent(fields));
        // Refused input also answers 200 with the page, so the caller can look for validation
        // messages in the returned HTML.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    private static Task<PrestashopMigrationSettings> LoadSettingsAsync(TestHost host) =>
        host.WithScopeAsync(provider => provider.GetRequiredService<ISettingService>().LoadSettingAsync<PrestashopMigrationSettings>());

    [Fact]
    public async Task SaveStoresTheChangedSettingsAndThePageShowsThem()
    {
        await using var host = await TestHost.StartAsync();

        await SaveAsync(host, ("StoreUrl", "http://127.0.0.1:8080"), ("WebserviceKey", "9OC3A54HHLG4FV3V2MODITTUIGW87Z6T"), ("PageSize", "50"));

        var settings = await LoadSettingsAsync(host);
        // The saved address gains a trailing slash.
        Assert.Equal("http://127.0.0.1:8080/", settings.StoreUrl);
        Assert.Equal("9OC3A54HHLG4FV3V2MODITTUIGW87Z6T", settings.WebserviceKey);
        Assert.Equal(50, settings.PageSize);
        // Fields that were not changed are posted as the page showed them, so the redirect status
        // stays at 301.
        Assert.Equal(301, settings.RedirectStatusCode);
        var page = await host.Client.GetStringAsync(PageUrl);
        Assert.Contains("id=\"PageSize\" name=\"PageSize\" value=\"50\"", page);
        Assert.Contains("id=\"StoreUrl\" name=\"StoreUrl\" value=\"http://127.0.0.1:8080/\"", page);

        // the webservice path typed after the shop's address is not part of it
        await SaveAsync(host, ("StoreUrl", "http://127.0.0.1:8080/api/"));
        Assert.Equal("http://127.0.0.1:8080/", (await LoadSettingsAsync(host)).StoreUrl);
    }

    [Fact]
    public async Task InvalidStoreUrlAndPageSizeAreRefusedWithTheirMessagesAndNothingIsSaved()
    {
        await using var host = await TestHost.StartAsync();

        // Posting through check-connection also validates the form, and the invalid values must
        // stop the ImportTags change from being saved as well.
        var page = await PostFormAsync(host, "check-connection", ("StoreUrl", "http://old-shop.example:80x"), ("PageSize", "5"), ("ImportTags", "false"));

        Assert.Contains("Plugins.MelveVo.PrestashopMigrationToolkit.Configuration.Fields.StoreUrl.Pattern", page);
        Assert.Contains("Plugins.MelveVo.PrestashopMigrationToolkit.Configuration.Fields.PageSize.Range", page);
        var settings = await LoadSettingsAsync(host);
        // All three values are still the ones a new database holds.
        Assert.Equal(string.Empty, settings.StoreUrl ?? string.Empty);
        Assert.Equal(100, settings.PageSize);
        Assert.True(settings.ImportTags);
    }
}
