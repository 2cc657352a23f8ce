using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Tests;

/// <summary>One PrestaShop stand-in for the undo tests; each test has its own host and database.</summary>
public sealed class UndoFixture : IAsyncLifetime
{
    public PrestashopStandIn Shop { get; private set; }

    public async Task InitializeAsync() => Shop = await PrestashopStandIn.StartAsync();

    public async Task DisposeAsync() => await Shop.DisposeAsync();
}

/// <summary>
/// Undo of a run, undo of all runs and clearing the store, started from the run dashboard after imports of
/// the stand-in shop: a catalogue run (manufacturers, products) and an order run (customers, orders).
/// </summary>
public class UndoTests(UndoFixture fixture) : IClassFixture<UndoFixture>
{
    #region Utilities

    private static readonly MigrationStepType[] _catalogue = [MigrationStepType.Manufacturers, MigrationStepType.Products];
    private static readonly MigrationStepType[] _orders = [MigrationStepType.Customers, MigrationStepType.Orders];

    private static async Task<MigrationRun> WaitAsync(TestHost host, int runId)
    {
        for (var i = 0; i < 600; i++)
        {
            var run = (await host.RowsAsync<MigrationRun>()).Single(item => item.Id == runId);
            if (MigrationRunService.IsFinal(run))
                return run;
            await Task.Delay(100);
        }

        throw new TimeoutException($"Run {runId} did not end.");
    }

    private async Task<int> ImportAsync(TestHost host, params MigrationStepType[] steps)
    {
        var runId = await host.WithScopeAsync(async provider =>
        {
            var settingService = provider.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<PrestashopMigrationSettings>();
            settings.StoreUrl = fixture.Shop.BaseUrl;
            settings.WebserviceKey = fixture.Shop.Key;
            await settingService.SaveSettingAsync(settings);

            var run = await provider.GetRequiredService<MigrationRunService>().CreateRunAsync(1, fixture.Shop.BaseUrl, MigrationRunMode.Import, steps, null, 0);
            Assert.True(await provider.GetRequiredService<MigrationJobRunner>().TryStartAsync(run.Id));
            return run.Id;
        });

        Assert.Equal(MigrationRunStatus.Completed, (await WaitAsync(host, runId)).Status);
        return runId;
    }

    /// <summary>Posts a dashboard action with the page's antiforgery token and waits for the run it starts.</summary>
    private static async Task<MigrationRun> PostAsync(TestHost host, string action, params (string Name, string Value)[] fields)
    {
        var page = await host.Client.GetStringAsync("/Admin/PrestashopMigration/Dashboard");
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var form = fields.Select(field => KeyValuePair.Create(field.Name, field.Value)).Append(KeyValuePair.Create("__RequestVerificationToken", token));
        var response = await host.Client.PostAsync("/Admin/PrestashopMigrationRun/" + action, new FormUrlEncodedContent(form));
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode || (int)response.StatusCode == 302, body);

        return await WaitAsync(host, (await host.RowsAsync<MigrationRun>()).Max(run => run.Id));
    }

    #endregion

    private static async Task<List<MigrationMap>> CreatedAsync(TestHost host, int runId) =>
        (await host.RowsAsync<MigrationMap>()).Where(map => map.CreatedByRunId == runId && map.CreatedByPlugin && map.NopEntityId > 0).ToList();

    private static async Task<int[]> IdsAsync<T>(TestHost host, Func<T, bool> where = null) where T : Nop.Core.BaseEntity =>
        (await host.RowsAsync<T>()).Where(where ?? (_ => true)).Select(row => row.Id).ToArray();

    [Fact]
    public async Task UndoOfARunRemovesWhatItCreatedAndKeepsTheRest()
    {
        await using var host = await TestHost.StartAsync();
        var customersBefore = await IdsAsync<Customer>(host);
        var catalogueRun = await ImportAsync(host, _catalogue);
        var products = await IdsAsync<Product>(host);
        var orderRun = await ImportAsync(host, _orders);
        var created = await CreatedAsync(host, orderRun);
        Assert.Contains(created, map => map.NopEntityName == nameof(Order));

        var undo = await PostAsync(host, "Undo", ("id", orderRun.ToString()), ("hardDelete", "true"));

        Assert.Equal(MigrationRunStatus.Completed, undo.Status);
        Assert.Empty(await IdsAsync<Order>(host));
        Assert.Empty(await IdsAsync<OrderItem>(host));
        Assert.Equal(customersBefore, await IdsAsync<Customer>(host));
        Assert.Equal(products, await IdsAsync<Product>(host, product => !product.Deleted));
        var maps = await host.RowsAsync<MigrationMap>();
        Assert.DoesNotContain(maps, map => map.CreatedByRunId == orderRun);
        Assert.Contains(maps, map => map.CreatedByRunId == catalogueRun && map.NopEntityName == nameof(Product));
        Assert.DoesNotContain(await host.RowsAsync<MigrationStaging>(), row => row.RunId == orderRun);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task HardDeleteRemovesTheRowsSoftDeleteMarksThem(bool hardDelete)
    {
        await using var host = await TestHost.StartAsync();
        var run = await ImportAsync(host, _catalogue);
        var products = await IdsAsync<Product>(host);

        await PostAsync(host, "Undo", ("id", run.ToString()), ("hardDelete", hardDelete.ToString()));

        Assert.Equal(hardDelete ? [] : products, await IdsAsync<Product>(host, product => product.Deleted));
        Assert.Empty(await IdsAsync<Product>(host, product => !product.Deleted));
        Assert.Equal(hardDelete, (await IdsAsync<Manufacturer>(host)).Length == 0);
        Assert.Empty(await host.RowsAsync<MigrationMap>());
    }

    [Fact]
    public async Task UndoAllRemovesWhatEveryRunCreated()
    {
        await using var host = await TestHost.StartAsync();
        var customersBefore = await IdsAsync<Customer>(host);
        await ImportAsync(host, _catalogue);
        await ImportAsync(host, _orders);

        var undo = await PostAsync(host, "UndoAll", ("hardDelete", "true"));

        Assert.Equal(MigrationRunStatus.Completed, undo.Status);
        Assert.Empty(await IdsAsync<Product>(host));
        Assert.Empty(await IdsAsync<Order>(host));
        Assert.Equal(customersBefore, await IdsAsync<Customer>(host));
        Assert.Empty(await host.RowsAsync<MigrationMap>());
        Assert.Empty(await host.RowsAsync<MigrationRedirect>());
    }

    [Fact]
    public async Task ClearStoreDeletesWhatThePluginCreated()
    {
        await using var host = await TestHost.StartAsync();
        var customersBefore = await IdsAsync<Customer>(host);
        await ImportAsync(host, _catalogue);
        await ImportAsync(host, _orders);

        var clear = await PostAsync(host, "ClearStore");

        Assert.Equal((MigrationRunMode.Clear, MigrationRunStatus.Completed), (clear.Mode, clear.Status));
        Assert.Empty(await IdsAsync<Product>(host));
        Assert.Empty(await IdsAsync<Manufacturer>(host));
        Assert.Empty(await IdsAsync<Order>(host));
        Assert.Equal(customersBefore, await IdsAsync<Customer>(host));
        Assert.Empty(await host.RowsAsync<MigrationMap>());
    }
}
