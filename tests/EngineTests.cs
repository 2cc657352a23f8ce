/*
 * Runs the migration engine against a fresh TestHost, with or without a PrestaShop process, and
 * checks the final run and step states. CreateRunAsync saves the URL, key and error-threshold
 * settings, then creates an import run whose steps always begin with Shop. ResultAsync reads the
 * run and its steps back in a new scope. Tests either start the run through MigrationJobRunner and
 * poll it, or call MigrationEngine.RunAsync inline. In one case that inline call adds a test
 * migrator ahead of the registered ones.
 */
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Tests;

public class EngineTests
{
    /// <summary>A step of 30 staged rows that all fail to load.</summary>
    private sealed class FailingMigrator(MigrationServices services) : EntityMigratorBase(services)
    {
        public override MigrationStepType StepType => MigrationStepType.CartRules;

        public override async Task ExtractAsync(MigrationContext context)
        {
            // BeginExtractAsync and EndExtractAsync bracket the extract. The count of 30 passed at
            // the end matches the rows inserted.
            await BeginExtractAsync(context);
            await _services.StagingService.InsertBatchAsync(Enumerable.Range(1, 30)
                .Select(i => NewRow(context, PrestashopEntityType.CartRule, $"cart_rules/{i}", raw: "{}")).ToList());
            await EndExtractAsync(context, 30);
        }

        public override Task LoadAsync(MigrationContext context) =>
            LoadRootsAsync(context, [PrestashopEntityType.CartRule], 10, loadRow: (row, json) => throw new InvalidOperationException("broken row"));
    }

    private static Task<int> CreateRunAsync(TestHost host, string storeUrl, string key, int errorThreshold, params MigrationStepType[] steps) =>
        host.WithScopeAsync(async provider =>
        {
            var settingService = provider.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<PrestashopMigrationSettings>();
            settings.StoreUrl = storeUrl;
            settings.WebserviceKey = key;
            settings.FailOnErrorThresholdPercent = errorThreshold;
            // CreateCurrency lets the Shop step create the shop's currency, which the first test
            // then looks up as EUR.
            settings.UnknownCurrencyMode = UnknownCurrencyMode.CreateCurrency;
            await settingService.SaveSettingAsync(settings);

            // Shop is always placed first, ahead of the requested steps.
            var run = await provider.GetRequiredService<MigrationRunService>().CreateRunAsync(0, storeUrl, MigrationRunMode.Import,
                steps.Prepend(MigrationStepType.Shop), MigrationSettingsService.ToOptionsJson(settings), 1);

            return run.Id;
        });

    private static Task<(MigrationRun run, IList<MigrationStep> steps)> ResultAsync(TestHost host, int runId) =>
        host.WithScopeAsync(async provider =>
        {
            var runService = provider.GetRequiredService<MigrationRunService>();

            return (await runService.GetRunByIdAsync(runId), await runService.GetStepsAsync(runId));
        });

    [Fact]
    public async Task ShopOnlyRunCompletesWithLanguagesAndCurrencyOfTheShop()
    {
        await using var shop = await PrestashopStandIn.StartAsync();
        await using var host = await TestHost.StartAsync();
        var runId = await CreateRunAsync(host, shop.BaseUrl, shop.Key, 25, MigrationStepType.CartRules);

        var runner = host.App.Services.GetRequiredService<MigrationJobRunner>();
        Assert.True(await runner.TryStartAsync(runId));
        // Polls the runner every 50 ms until it reports idle, with no timeout.
        while (await runner.IsRunningAsync())
            await Task.Delay(50);

        var (run, steps) = await ResultAsync(host, runId);
        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        var shopStep = steps.Single(step => step.StepType == MigrationStepType.Shop);
        Assert.Equal(MigrationStepStatus.Completed, shopStep.Status);
        Assert.Contains("EUR", shopStep.Message);
        Assert.Contains("1 of 2 languages matched", shopStep.Message);

        var languages = (await host.RowsAsync<MigrationMap>()).Where(map => map.EntityType == PrestashopEntityType.Language);
        // Both shop languages get maps, even though only one of the two matched.
        Assert.Equal(new[] { "en", "fr" }, languages.Select(map => map.Handle).OrderBy(handle => handle));
        Assert.NotNull(await host.WithScopeAsync(provider => provider.GetRequiredService<ICurrencyService>().GetCurrencyByCodeAsync("EUR")));
    }

    [Fact]
    public async Task StepFailingMoreRowsThanTheThresholdIsStoppedAndFailsTheRun()
    {
        await using var shop = await PrestashopStandIn.StartAsync();
        await using var host = await TestHost.StartAsync();
        var runId = await CreateRunAsync(host, shop.BaseUrl, shop.Key, 50, MigrationStepType.CartRules);

        await host.WithScopeAsync(async provider =>
        {
            // ActivatorUtilities builds the engine from the provider but takes this list as its
            // migrators, with FailingMigrator ahead of the registered ones.
            var migrators = provider.GetServices<IEntityMigrator>().Prepend(new FailingMigrator(provider.GetRequiredService<MigrationServices>()));
            await ActivatorUtilities.CreateInstance<MigrationEngine>(provider, migrators).RunAsync(runId, CancellationToken.None);

            return 0;
        });

        var (run, steps) = await ResultAsync(host, runId);
        var step = steps.Single(item => item.StepType == MigrationStepType.CartRules);
        Assert.Equal(MigrationStepStatus.Failed, step.Status);
        // The expected 20 processed and 20 failed show that the step stopped after two of its
        // three batches of 10 at a 50 percent threshold.
        Assert.Equal((20, 20), (step.Processed, step.Failed));
        Assert.Equal(MigrationRunStatus.Failed, run.Status);
    }

    [Fact]
    public async Task FailedCriticalStepFailsTheRunBeforeTheNextStep()
    {
        await using var host = await TestHost.StartAsync();
        // Nothing listens on this free loopback port, so the Shop step cannot reach a shop.
        var runId = await CreateRunAsync(host, $"http://127.0.0.1:{TestHost.FreePort()}", "KEY", 25, MigrationStepType.Manufacturers);

        await host.WithScopeAsync(async provider =>
        {
            await provider.GetRequiredService<MigrationEngine>().RunAsync(runId, CancellationToken.None);

            return 0;
        });

        var (run, steps) = await ResultAsync(host, runId);
        Assert.Equal(MigrationRunStatus.Failed, run.Status);
        Assert.NotNull(run.LastError);
        Assert.Equal(MigrationStepStatus.Failed, steps.Single(step => step.StepType == MigrationStepType.Shop).Status);
        // The run fails at Shop, so Manufacturers is never started and stays Pending.
        Assert.Equal(MigrationStepStatus.Pending, steps.Single(step => step.StepType == MigrationStepType.Manufacturers).Status);
    }
}
