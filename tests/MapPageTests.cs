/*
 * Drives the migration map admin pages over HTTP against map rows written straight through
 * MigrationMapService. Seeding happens in a scope first. The list page then supplies the
 * antiforgery token that every later form post must carry. The local helpers wrap posting, reading
 * the JSON data array and picking out PrestaShop ids, and the test walks through listing,
 * filtering, searching, single and empty bulk delete, and CSV export.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Tests;

public class MapPageTests
{
    [Fact]
    public async Task MapPageListsFiltersDeletesAndExportsTheRowsOfARun()
    {
        await using var host = await TestHost.StartAsync();
        await host.WithScopeAsync(async provider =>
        {
            var maps = provider.GetRequiredService<MigrationMapService>();
            // The handle starting with = is seeded so the export can be checked for writing it
            // with a leading apostrophe.
            await maps.SaveAsync(1, PrestashopEntityType.Product, "products/1", "Product", 11, 1, true, handle: "=cmd|calc");
            await maps.SaveAsync(1, PrestashopEntityType.Product, "products/2", "Product", 12, 1, true, handle: "mug");
            await maps.SaveAsync(1, PrestashopEntityType.Category, "categories/3", "Category", 13, 1, true);
            // Saved with 2 where the other rows have 1, this row stays out of every RunId=1
            // result.
            await maps.SaveAsync(1, PrestashopEntityType.Product, "products/4", "Product", 14, 2, true);
            var settingService = provider.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<PrestashopMigrationSettings>();
            // The expected admin URL has no doubled slash even though StoreUrl ends with one.
            settings.StoreUrl = "http://shop.example/";
            settings.AdminFolderName = "admin123";
            await settingService.SaveSettingAsync(settings);
            return 0;
        });

        var client = host.Client;
        var page = await client.GetStringAsync("/Admin/PrestashopMigrationMap/List?runId=1");
        // The hidden token field is read once from the rendered page, and PostAsync appends it to
        // every form it sends.
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        Assert.Contains("value=\"1\"", page);

        async Task<HttpResponseMessage> PostAsync(string action, params (string Name, string Value)[] fields) =>
            await client.PostAsync("/Admin/PrestashopMigrationMap/" + action, new FormUrlEncodedContent(
                fields.Select(f => KeyValuePair.Create(f.Name, f.Value)).Append(KeyValuePair.Create("__RequestVerificationToken", token))));
        // Every list request asks for a page Length of 15, more than the seeded rows.
        async Task<List<JsonNode>> RowsAsync(params (string, string)[] filters) =>
            JsonNode.Parse(await (await PostAsync("MapList", filters.Append(("Length", "15")).ToArray())).Content.ReadAsStringAsync())!["data"]!.AsArray().ToList();
        async Task<List<string>> ListAsync(params (string, string)[] filters) =>
            (await RowsAsync(filters)).Select(row => row!["prestashopId"]!.GetValue<string>()).ToList();

        // Rows come back newest first: the saves ran products/1, products/2 and categories/3, and
        // the list is their reverse.
        Assert.Equal(new[] { "categories/3", "products/2", "products/1" }, await ListAsync(("RunId", "1")));
        Assert.Equal(new[] { "products/2", "products/1" }, await ListAsync(("RunId", "1"), ("EntityTypeId", "16")));
        var mug = Assert.Single(await RowsAsync(("RunId", "1"), ("SearchText", "mug")))!;
        Assert.Equal("http://shop.example/admin123/index.php?controller=AdminProducts&id_product=2", mug["prestashopAdminUrl"]!.GetValue<string>());
        Assert.Equal("/Admin/Product/Edit/12", mug["nopEditUrl"]!.GetValue<string>());

        var rowId = (await host.WithScopeAsync(provider => provider.GetRequiredService<MigrationMapService>().GetAsync(1, "products/2"))).Id;
        // Deleting by the map row id removes products/2; DeleteSelected with no ids posted answers
        // 204 No Content.
        Assert.Equal(System.Net.HttpStatusCode.OK, (await PostAsync("Delete", ("id", rowId.ToString()))).StatusCode);
        Assert.Equal(System.Net.HttpStatusCode.NoContent, (await PostAsync("DeleteSelected")).StatusCode);
        Assert.Equal(new[] { "categories/3", "products/1" }, await ListAsync(("RunId", "1")));

        var export = await PostAsync("Export", ("RunId", "1"), ("EntityTypeId", "16"));
        Assert.Equal("prestashop-migration-map.csv", export.Content.Headers.ContentDisposition!.FileName);
        // The export starts with a UTF-8 byte order mark, which is stripped before splitting. Two
        // lines means the header plus products/1, since products/2 was deleted and categories/3 is
        // filtered out.
        var lines = Encoding.UTF8.GetString(await export.Content.ReadAsByteArrayAsync()).TrimStart('\uFEFF').TrimEnd().Split(Environment.NewLine);
        Assert.Equal(2, lines.Length);
        Assert.StartsWith("Id,StoreId,EntityType,PrestashopId,", lines[0]);
        Assert.Contains(",\"Product\",\"products/1\",1,\"'=cmd|calc\",\"Product\",11,", lines[1]);
    }
}
