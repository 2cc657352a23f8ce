/*
 * Runs the example host inside the test process and gives tests a client and service scopes into
 * it. StartAsync picks a free loopback port and a database file, builds and starts the app, and
 * wraps it with an HttpClient that does not follow redirects. WithScopeAsync gives each call its
 * own DI scope; RunAsync and RowsAsync use it to create and start migration runs and to read
 * entity tables. DisposeAsync closes the client, then stops and disposes the app.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;
using Nop.Data;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Tests;

/// <summary>
/// The host example in process, on a free loopback port, with its own database file.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    private TestHost(WebApplication app, string databasePath, string baseUrl)
    {
        App = app;
        DatabasePath = databasePath;
        // Automatic redirects are off so tests see 301 and 302 answers and their Location header
        // instead of the final page.
        Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(baseUrl) };
    }

    public WebApplication App { get; }
    public string DatabasePath { get; }
    public HttpClient Client { get; }

    public static int FreePort()
    {
        // Port 0 makes the OS choose a free port; the listener is closed on return so the host can
        // bind that port.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so each call names a new file in the temp
    /// folder.
    /// </summary>
    public static string NewDatabasePath() => Path.Combine(Path.GetTempPath(), "psmig-" + Guid.NewGuid().ToString("N") + ".db");

    /// <summary>Starts the host example on the database file (a new one when null).</summary>
    public static async Task<TestHost> StartAsync(string databasePath = null, params string[] extraArgs)
    {
        databasePath ??= NewDatabasePath();
        var baseUrl = $"http://127.0.0.1:{FreePort()}";
        // Scheduled tasks are turned off; extraArgs come last, so with command-line configuration
        // they override the earlier values.
        var args = new[] { "--urls", baseUrl, "--Nop:DatabasePath", databasePath, "--Nop:RunScheduleTasks", "false" }.Concat(extraArgs).ToArray();
        var app = await Example.ExampleHost.BuildAsync(args);
        await app.StartAsync();
        return new TestHost(app, databasePath, baseUrl);
    }

    /// <summary>Runs the action with a service scope of the host.</summary>
    public async Task<T> WithScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        // The scope is disposed only after the awaited action ends, so scoped services stay alive
        // for the whole action.
        using var scope = App.Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    /// <summary>Creates a run of the steps, starts it through the job runner as the dashboard does,
    /// and waits until it ends.</summary>
    public async Task<MigrationRun> RunAsync(IEnumerable<MigrationStepType> steps, string shopUrl = null, string optionsJson = null,
        MigrationRunMode mode = MigrationRunMode.Import)
    {
        var runId = await WithScopeAsync(async provider =>
        {
            var run = await provider.GetRequiredService<MigrationRunService>().CreateRunAsync(1, shopUrl, mode, steps, optionsJson, 1);
            // TryStartAsync must accept the run; a false result fails the calling test here.
            Assert.True(await provider.GetRequiredService<MigrationJobRunner>().TryStartAsync(run.Id));
            return run.Id;
        });

        // Polls up to 600 times with 100 ms pauses, about one minute plus query time, before
        // giving up.
        for (var attempt = 0; attempt < 600; attempt++)
        {
            var run = await WithScopeAsync(provider => provider.GetRequiredService<MigrationRunService>().GetRunByIdAsync(runId));
            if (MigrationRunService.IsFinal(run))
                return run;
            await Task.Delay(100);
        }

        throw new TimeoutException($"Run {runId} did not end.");
    }

    /// <summary>
    /// Loads the whole table into memory.
    /// </summary>
    public Task<List<T>> RowsAsync<T>() where T : Nop.Core.BaseEntity =>
        WithScopeAsync(provider => provider.GetRequiredService<IRepository<T>>().Table.ToListAsync());

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
    }
}
