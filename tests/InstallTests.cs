/*
 * Starts the plugin host twice on one SQLite file and checks that the first start installs the
 * plugin exactly once. That install leaves one watchdog schedule task whose type resolves, the
 * version and redirect status settings, and six prefixed tables read straight from sqlite_master.
 * The second start must add no second InstalledPlugin or ScheduleTask row.
 */
using Microsoft.Data.Sqlite;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Plugins;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Tests;

public class InstallTests
{
    [Fact]
    public async Task FirstStartInstallsThePluginOnceWithTablesSettingsAndWatchdogTask()
    {
        var databasePath = TestHost.NewDatabasePath();
        await using (var host = await TestHost.StartAsync(databasePath))
        {
            var tasks = await host.RowsAsync<ScheduleTask>();
            var task = Assert.Single(tasks);
            Assert.Equal("MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.MigrationWatchdogTask", task.Type);
            Assert.NotNull(ScheduleTaskRunner.FindType(task.Type));

            var settings = await host.RowsAsync<Setting>();
            Assert.Contains(settings, s => s.Name == "prestashopmigrationsettings.version" && s.Value == "100");
            Assert.Contains(settings, s => s.Name == "prestashopmigrationsettings.redirectstatuscode" && s.Value == "301");
        }

        using (var connection = new SqliteConnection("Data Source=" + databasePath))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name LIKE 'ZENDATRA_PrestashopMigration_%'";
            var tables = new List<string>();
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    tables.Add(reader.GetString(0));
            // Slicing off the prefix and sorting makes the check independent of the order in which
            // sqlite_master returns the tables.
            Assert.Equal(new[] { "Log", "Map", "Redirect", "Run", "Staging", "Step" },
                tables.Select(t => t["ZENDATRA_PrestashopMigration_".Length..]).OrderBy(t => t));
        }
        // Closes the pooled connections left by the direct query before the host opens the same
        // file again.
        SqliteConnection.ClearAllPools();

        // Reusing databasePath is what makes this a restart; a fresh path would test a second
        // first install instead.
        await using (var host = await TestHost.StartAsync(databasePath))
        {
            Assert.Single(await host.RowsAsync<InstalledPlugin>());
            Assert.Single(await host.RowsAsync<ScheduleTask>());
        }
    }
}
