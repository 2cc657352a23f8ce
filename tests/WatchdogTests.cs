/*
 * Integration tests for the migration plugin's upkeep: the scheduled watchdog, uninstalling from
 * the admin area, and upgrading an older install. Each test starts a TestHost and seeds state,
 * either through scoped services inside WithScopeAsync or through raw SQL on the SQLite file. It
 * then reads rows back with RowsAsync and asserts on them. Two tests reuse one database path
 * across two host lifetimes. Between those lifetimes SqliteConnection.ClearAllPools drops pooled
 * connections to the file before the next host opens it.
 */
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Plugins;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Tests;

public class WatchdogTests
{
    [Fact]
    public async Task WatchdogInterruptsAStaleRunResumesItAndDeletesOldLogsAndStaging()
    {
        // Both are declared with await using, so they are disposed in reverse order: the host goes
        // before the shop it talks to.
        await using var shop = await PrestashopStandIn.StartAsync();
        await using var host = await TestHost.StartAsync();
        // The scope returns both run ids so the assertions outside it can pick out the matching
        // rows.
        var (runId, oldRunId) = await host.WithScopeAsync(async provider =>
        {
            var settingService = provider.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<PrestashopMigrationSettings>();
            settings.Enabled = true;
            settings.StoreUrl = shop.BaseUrl + "/";
            settings.WebserviceKey = shop.Key;
            await settingService.SaveSettingAsync(settings);

            // a run whose worker died: still Running, no heartbeat for ten minutes
            var runs = provider.GetRequiredService<MigrationRunService>();
            // The run has a single CustomerGroups step, so once resumed it has one step to finish
            // before it can reach the Completed status asserted below.
            var run = await runs.CreateRunAsync(1, settings.StoreUrl, MigrationRunMode.Import, [MigrationStepType.CustomerGroups],
                MigrationSettingsService.ToOptionsJson(settings), 1);
            run.Status = MigrationRunStatus.Running;
            // The chained assignment puts StartedOnUtc and HeartbeatUtc at the same moment ten
            // minutes back, which is the stale heartbeat the watchdog is expected to notice.
            run.StartedOnUtc = run.HeartbeatUtc = DateTime.UtcNow.AddMinutes(-10);
            await runs.UpdateRunAsync(run);

            // The old run has no steps and null options; only its finish date, staging row and log
            // row matter to this test.
            var old = await runs.CreateRunAsync(1, settings.StoreUrl, MigrationRunMode.Import, [], null, 1);
            old.Status = MigrationRunStatus.Completed;
            // The finish date is one day past the retention window; for example, a
            // StagingRetentionDays of 7 puts it 8 days back.
            old.FinishedOnUtc = DateTime.UtcNow.AddDays(-settings.StagingRetentionDays - 1);
            await runs.UpdateRunAsync(old);
            await provider.GetRequiredService<IRepository<MigrationStaging>>().InsertAsync(new MigrationStaging { RunId = old.Id, PrestashopId = "groups/1" });
            // The log is one day past LogRetentionDays, so the cleanup is expected to delete it
            // even though its run is not otherwise touched.
            await provider.GetRequiredService<IRepository<MigrationLog>>().InsertAsync(new MigrationLog
            {
                RunId = old.Id, Message = "old", CreatedOnUtc = DateTime.UtcNow.AddDays(-settings.LogRetentionDays - 1)
            });
            return (run.Id, old.Id);
        });

        // Running the due tasks is expected to fire the watchdog. The resumed run then continues
        // on the job runner, so the loop polls every 100 ms until it is idle before any rows are
        // read.
        await new ScheduleTaskRunner(host.App.Services).RunDueTasksAsync();
        var jobRunner = host.App.Services.GetRequiredService<MigrationJobRunner>();
        while (await jobRunner.IsRunningAsync())
            await Task.Delay(100);

        var logs = await host.RowsAsync<MigrationLog>();
        // The stale run must be logged twice: once with a warning that it was marked as
        // interrupted, and once saying the watchdog restarted it. It must then have finished as
        // Completed.
        Assert.Contains(logs, log => log.RunId == runId && log.LogLevel == MigrationLogLevel.Warning && log.Message.Contains("marked as interrupted"));
        Assert.Contains(logs, log => log.RunId == runId && log.Message.Contains("restarted by the scheduler watchdog"));
        Assert.Equal(MigrationRunStatus.Completed, (await host.RowsAsync<MigrationRun>()).Single(run => run.Id == runId).Status);
        // For the old run, only its log and staging rows are checked for removal; the run row
        // itself is not asserted.
        Assert.DoesNotContain(logs, log => log.RunId == oldRunId);
        Assert.DoesNotContain(await host.RowsAsync<MigrationStaging>(), row => row.RunId == oldRunId);
    }

    [Fact]
    public async Task UninstallFromTheAdminRemovesTheSettingsTheTaskAndTheTablesAndTheNextStartInstallsIt()
    {
        // A fixed path lets the second host below open the same database the first one changed.
        var databasePath = TestHost.NewDatabasePath();
        await using (var host = await TestHost.StartAsync(databasePath))
        {
            // The dashboard is fetched only to scrape the antiforgery token from its hidden input,
            // which the uninstall POST must send back with the form.
            var page = await host.Client.GetStringAsync("/Admin/PrestashopMigration/Dashboard");
            var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            var response = await host.Client.PostAsync("/Admin/Plugin/Uninstall", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["systemName"] = PrestashopMigrationDefaults.SystemName, ["__RequestVerificationToken"] = token
            }));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Setting names are compared in lower case with the settings class prefix, so any
            // saved plugin setting would fail this check.
            Assert.DoesNotContain(await host.RowsAsync<Setting>(), setting => setting.Name.StartsWith("prestashopmigrationsettings."));
            Assert.Empty(await host.RowsAsync<ScheduleTask>());
            Assert.Empty(await host.RowsAsync<InstalledPlugin>());
            // A separate SQLite connection checks sqlite_master directly, because the plugin's
            // tables have no entity the host could query once they are dropped.
            using var connection = new SqliteConnection("Data Source=" + databasePath);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name LIKE 'ZENDATRA_PrestashopMigration_%'";
            // SQLite returns COUNT(*) as a 64-bit integer, hence the long cast and the 0L.
            Assert.Equal(0L, (long)command.ExecuteScalar()!);
        }
        SqliteConnection.ClearAllPools();

        // The restarted host is expected to install the plugin again, leaving exactly one
        // InstalledPlugin row.
        await using (var host = await TestHost.StartAsync(databasePath))
            Assert.Single(await host.RowsAsync<InstalledPlugin>());
    }

    [Fact]
    public async Task UpdateRunsTheMapColumnMigrationBumpsTheVersionAndKeepsTheData()
    {
        var databasePath = TestHost.NewDatabasePath();
        await using (var host = await TestHost.StartAsync(databasePath))
        {
            await host.WithScopeAsync(async provider =>
            {
                // One map row is saved so the test can check that it survives the upgrade.
                await provider.GetRequiredService<MigrationMapService>().SaveAsync(1, PrestashopEntityType.Product, "products/1", "Product", 5, 1, true);
                var settingService = provider.GetRequiredService<ISettingService>();
                var settings = await settingService.LoadSettingAsync<PrestashopMigrationSettings>();
                settings.Version = 90;
                // The selector overload saves only the Version property, setting it to 90 to match
                // the 0.90 written into InstalledPlugin below.
                await settingService.SaveSettingAsync(settings, s => s.Version);
                // The value is ignored; WithScopeAsync just needs the lambda to return something.
                return 0;
            });
        }

        // an older install: version 0.90, a map table with the Applied flag and without CreatedByRunId
        using (var connection = new SqliteConnection("Data Source=" + databasePath))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // Dropping CreatedByRunId and adding Applied with DEFAULT 1 gives the existing map row
            // the shape an older install would have. The new column is filled with 1.
            command.CommandText = "UPDATE InstalledPlugin SET Version = '0.90';"
                + "ALTER TABLE ZENDATRA_PrestashopMigration_Map DROP COLUMN CreatedByRunId;"
                + "ALTER TABLE ZENDATRA_PrestashopMigration_Map ADD COLUMN Applied INTEGER NOT NULL DEFAULT 1;";
            command.ExecuteNonQuery();
        }
        SqliteConnection.ClearAllPools();

        // On restart the update must raise the plugin to 1.00 and the setting to 100. It must also
        // leave one schedule task and keep the map row with its PrestashopId.
        await using (var host = await TestHost.StartAsync(databasePath))
        {
            Assert.Equal("1.00", Assert.Single(await host.RowsAsync<InstalledPlugin>()).Version);
            Assert.Contains(await host.RowsAsync<Setting>(), s => s.Name == "prestashopmigrationsettings.version" && s.Value == "100");
            Assert.Single(await host.RowsAsync<ScheduleTask>());
            Assert.Equal("products/1", Assert.Single(await host.RowsAsync<MigrationMap>()).PrestashopId);
        }
    }
}
