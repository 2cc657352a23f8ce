/*
 * Tests undo and clear runs. UndoFixture shares one PrestashopStandIn across the class, while each
 * test starts its own TestHost with a new database, so runs and their undo never mix between
 * tests. RunAsync saves the shop address and key, turns the settings into options JSON with
 * MigrationSettingsService.ToOptionsJson, lets the caller edit that JSON, and starts the run
 * through TestHost.RunAsync, which must end Completed. Tests take id snapshots before importing
 * and compare them after undo or clear, so rows a new database already holds, such as its
 * customers, must survive.
 */
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Topics;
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
/// Undo of a run, undo of all runs and clearing the store, started as the run dashboard starts them, after
/// imports of the stand-in shop: a content run (CMS pages, cart rules) and an order run (customers, orders with
/// placeholder products).
/// </summary>
public class UndoTests(UndoFixture fixture) : IClassFixture<UndoFixture>
{
    #region Utilities

    private static readonly MigrationStepType[] _content = [MigrationStepType.CmsPages, MigrationStepType.CartRules];
    private static readonly MigrationStepType[] _orders = [MigrationStepType.Customers, MigrationStepType.Orders];

    private async Task<MigrationRun> RunAsync(TestHost host, MigrationRunMode mode, MigrationStepType[] steps, Action<JObject> options = null)
    {
        var optionsJson = await host.WithScopeAsync(async provider =>
        {
            var settingService = provider.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<PrestashopMigrationSettings>();
            settings.StoreUrl = fixture.Shop.BaseUrl;
            settings.WebserviceKey = fixture.Shop.Key;
            await settingService.SaveSettingAsync(settings);

            // The run's options are built from the settings just saved, so the run sees the same
            // shop address and key.
            var json = JObject.Parse(MigrationSettingsService.ToOptionsJson(settings));
            options?.Invoke(json);
            return json.ToString();
        });

        var run = await host.RunAsync(steps, fixture.Shop.BaseUrl, optionsJson, mode);
        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        return run;
    }

    private Task<MigrationRun> ImportAsync(TestHost host, MigrationStepType[] steps) => RunAsync(host, MigrationRunMode.Import, steps);

    /// <summary>
    /// The undo run gets the run to undo and the delete mode through the keys that
    /// MigrationUndoOptions defines; passing 0 undoes every run, as
    /// UndoAllRemovesWhatEveryRunCreated shows.
    /// </summary>
    private Task<MigrationRun> UndoAsync(TestHost host, int undoRunId, bool hardDelete) =>
        RunAsync(host, MigrationRunMode.Undo, [MigrationStepType.Undo], options =>
        {
            options[MigrationUndoOptions.UndoRunIdKey] = undoRunId;
            options[MigrationUndoOptions.HardDeleteKey] = hardDelete;
        });

    /// <summary>
    /// With no filter, every row's id is returned.
    /// </summary>
    private static async Task<int[]> IdsAsync<T>(TestHost host, Func<T, bool> where = null) where T : Nop.Core.BaseEntity =>
        (await host.RowsAsync<T>()).Where(where ?? (_ => true)).Select(row => row.Id).ToArray();

    #endregion

    [Fact]
    public async Task UndoOfARunRemovesWhatItCreatedAndKeepsTheRest()
    {
        await using var host = await TestHost.StartAsync();
        // Customers that exist before any import must still be there after the undo.
        var customers = await IdsAsync<Customer>(host);
        var content = await ImportAsync(host, _content);
        var topics = await IdsAsync<Topic>(host);
        var orders = await ImportAsync(host, _orders);
        // The order run created products, which the undo below must remove along with the orders.
        Assert.NotEmpty(await IdsAsync<Product>(host));

        // Only the order run is undone; the content run's topics and maps must stay.
        await UndoAsync(host, orders.Id, true);

        Assert.Empty(await IdsAsync<Order>(host));
        Assert.Empty(await IdsAsync<OrderItem>(host));
        Assert.Empty(await IdsAsync<Product>(host));
        Assert.Equal(customers, await IdsAsync<Customer>(host));
        Assert.Equal(topics, await IdsAsync<Topic>(host));
        var maps = await host.RowsAsync<MigrationMap>();
        // Maps created by the order run are gone, while those of the content run remain.
        Assert.DoesNotContain(maps, map => map.CreatedByRunId == orders.Id);
        Assert.Contains(maps, map => map.CreatedByRunId == content.Id);
        Assert.DoesNotContain(await host.RowsAsync<MigrationStaging>(), row => row.RunId == orders.Id);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task HardDeleteRemovesTheRowsSoftDeleteMarksThem(bool hardDelete)
    {
        await using var host = await TestHost.StartAsync();
        var customers = await IdsAsync<Customer>(host);
        var run = await ImportAsync(host, _orders);
        // Imported customers are those whose ids were not in the snapshot taken before the import.
        var imported = await IdsAsync<Customer>(host, customer => !customers.Contains(customer.Id));
        var orders = await IdsAsync<Order>(host);

        await UndoAsync(host, run.Id, hardDelete);

        // With a hard delete no rows are left to be marked deleted; with a soft delete exactly the
        // imported customers are marked.
        Assert.Equal(hardDelete ? [] : imported, await IdsAsync<Customer>(host, customer => customer.Deleted));
        Assert.Equal(hardDelete ? [] : orders, await IdsAsync<Order>(host, order => order.Deleted));
        // In both modes no order is left undeleted.
        Assert.Empty(await IdsAsync<Order>(host, order => !order.Deleted));
        // Maps are removed in both modes.
        Assert.Empty(await host.RowsAsync<MigrationMap>());
    }

    [Fact]
    public async Task UndoAllRemovesWhatEveryRunCreated()
    {
        await using var host = await TestHost.StartAsync();
        var customers = await IdsAsync<Customer>(host);
        await ImportAsync(host, _content);
        await ImportAsync(host, _orders);

        await UndoAsync(host, 0, true);

        Assert.Empty(await IdsAsync<Topic>(host));
        Assert.Empty(await IdsAsync<Discount>(host));
        Assert.Empty(await IdsAsync<Order>(host));
        // Every import is undone, yet the customers the new database already held are kept.
        Assert.Equal(customers, await IdsAsync<Customer>(host));
        Assert.Empty(await host.RowsAsync<MigrationMap>());
        Assert.Empty(await host.RowsAsync<MigrationStaging>());
    }

    [Fact]
    public async Task ClearStoreDeletesWhatThePluginCreated()
    {
        await using var host = await TestHost.StartAsync();
        var customers = await IdsAsync<Customer>(host);
        await ImportAsync(host, _content);
        await ImportAsync(host, _orders);

        // A clear run takes no extra options beyond the saved settings.
        await RunAsync(host, MigrationRunMode.Clear, [MigrationStepType.Clear]);

        Assert.Empty(await IdsAsync<Topic>(host));
        Assert.Empty(await IdsAsync<Order>(host));
        Assert.Empty(await IdsAsync<Product>(host));
        Assert.Equal(customers, await IdsAsync<Customer>(host));
        Assert.Empty(await host.RowsAsync<MigrationMap>());
    }
}
