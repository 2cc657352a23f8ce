/*
 * Drives the migration plugin's admin dashboard over HTTP against one shared host that reaches the
 * PrestaShop process through a gated proxy. DashboardFixture starts PrestashopStandIn and a
 * minimal ASP.NET Core app that forwards each request to it only while the gate is open. It then
 * starts a TestHost whose settings point at that proxy, and scrapes an antiforgery token from the
 * dashboard page. Tests post forms with that token and poll the run status JSON. They close the
 * gate to hold a run on its shop requests, so pause, resume and cancel can be seen while it runs.
 * Because the host is shared, runs created by one test stay visible to the others.
 */
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Tests;

/// <summary>
/// The PrestaShop stand-in and the host example, configured for it through a gate that holds the
/// shop's answers while closed (so a run stays running), shared by the dashboard tests.
/// </summary>
public sealed class DashboardFixture : IAsyncLifetime
{
    /// <summary>
    /// Volatile because request threads read it while tests replace it. A completed source lets
    /// requests through, and a fresh one holds them.
    /// </summary>
    private volatile TaskCompletionSource _gate = new();
    private WebApplication _proxy;

    public PrestashopStandIn Shop { get; private set; }
    public TestHost Host { get; private set; }
    public string Token { get; private set; }

    /// <summary>
    /// Replaces the gate with an unfinished source. RunContinuationsAsynchronously keeps held
    /// requests from resuming on the thread that later opens it. Requests already past the old gate
    /// are not held.
    /// </summary>
    public void CloseGate() => _gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Completes the current gate and releases every held request; calling it again on the same
    /// source does nothing.
    /// </summary>
    public void OpenGate() => _gate.TrySetResult();

    public async Task InitializeAsync()
    {
        Shop = await PrestashopStandIn.StartAsync();
        // Opens the first gate at once so no request ever waits on it.
        OpenGate();
        // One HttpClient serves every forwarded request for the fixture's lifetime.
        var http = new HttpClient();
        _proxy = WebApplication.CreateBuilder().Build();
        _proxy.Urls.Add($"http://127.0.0.1:{TestHost.FreePort()}");
        _proxy.Run(async context =>
        {
            // Holds the request until the gate opens. An aborted client request cancels the wait.
            await _gate.Task.WaitAsync(context.RequestAborted);
            // Every request is forwarded as a GET with the same path and query string; the
            // incoming method and body are not passed on.
            using var request = new HttpRequestMessage(HttpMethod.Get, Shop.BaseUrl + context.Request.Path + context.Request.QueryString);
            // Copies the Authorization header so the webservice key reaches the shop.
            request.Headers.TryAddWithoutValidation("Authorization", context.Request.Headers.Authorization.ToArray());
            using var answer = await http.SendAsync(request);
            context.Response.StatusCode = (int)answer.StatusCode;
            // Copies response and content headers except Transfer-Encoding, because the server
            // frames the copied body itself.
            foreach (var header in answer.Headers.Concat(answer.Content.Headers).Where(header => header.Key != "Transfer-Encoding"))
                context.Response.Headers[header.Key] = header.Value.ToArray();
            await answer.Content.CopyToAsync(context.Response.Body);
        });
        await _proxy.StartAsync();
        // The host starts after the proxy so its settings can name the proxy's URL.
        Host = await TestHost.StartAsync();
        await Host.WithScopeAsync(async provider =>
        {
            var settingService = provider.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<PrestashopMigrationSettings>();
            settings.Enabled = true;
            // Every shop call the plugin makes through these settings passes the gate.
            settings.StoreUrl = _proxy.Urls.Single();
            settings.WebserviceKey = Shop.Key;
            await settingService.SaveSettingAsync(settings);
            return 0;
        });

        var page = await Host.Client.GetStringAsync("/Admin/PrestashopMigration/Dashboard");
        // The pattern expects name, type and value in exactly this order. Without a match, Token
        // is empty.
        Token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
    }

    public async Task DisposeAsync()
    {
        // Opens the gate first so no proxied request is still held while the host shuts down.
        OpenGate();
        await Host.DisposeAsync();
        await _proxy.DisposeAsync();
        await Shop.DisposeAsync();
    }
}

/// <summary>
/// All tests share one DashboardFixture, so they use the same host, database and gate.
/// </summary>
public class DashboardTests : IClassFixture<DashboardFixture>
{
    private readonly DashboardFixture _fixture;

    public DashboardTests(DashboardFixture fixture)
    {
        _fixture = fixture;
    }

    private Task<JsonNode> PostAsync(string action, params (string Name, string Value)[] values) =>
        PostToAsync("PrestashopMigrationRun/" + action, values);

    /// <summary>
    /// Posts the values as a URL-encoded form plus the antiforgery token; repeated names, such as
    /// several Steps entries, are all sent. A non-success status throws before the body is parsed
    /// as JSON.
    /// </summary>
    private async Task<JsonNode> PostToAsync(string controllerAction, params (string Name, string Value)[] values)
    {
        var form = values.Select(value => new KeyValuePair<string, string>(value.Name, value.Value))
            .Append(new KeyValuePair<string, string>("__RequestVerificationToken", _fixture.Token));
        var response = await _fixture.Host.Client.PostAsync("/Admin/" + controllerAction, new FormUrlEncodedContent(form));
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    private async Task<JsonNode> WaitForStatusAsync(int runId, Func<JsonNode, bool> until)
    {
        // Polls every 20 ms until the predicate holds or 3000 polls have passed, roughly a minute
        // plus request time. The last status is returned either way, so callers must assert on it
        // themselves.
        for (var attempt = 0; ; attempt++)
        {
            var status = JsonNode.Parse(await _fixture.Host.Client.GetStringAsync($"/Admin/PrestashopMigrationRun/Status/{runId}"));
            if (until(status) || attempt == 3000)
                return status;
            await Task.Delay(20);
        }
    }

    private static bool StatusIs(JsonNode status, MigrationRunStatus value) => (int)status["statusId"] == (int)value;

    /// <summary>Starts an import of every step from the dashboard with the shop's answers held, so it keeps running.</summary>
    private async Task<int> StartRunningAsync()
    {
        // Closing the gate before Start holds the run's first shop request.
        _fixture.CloseGate();
        // Sends every selectable step as a Steps value carrying its integer id.
        var steps = MigrationSteps.GetSelectableSteps().Select(step => ("Steps", ((int)step).ToString())).ToArray();
        var started = await PostAsync("Start", steps);
        Assert.True((bool)started["success"], (string)started["message"]);
        var runId = (int)started["runId"];
        // Waits until the run leaves Created and requires it to be Running. With the gate closed,
        // it cannot finish first.
        Assert.True(StatusIs(await WaitForStatusAsync(runId, status => !StatusIs(status, MigrationRunStatus.Created)), MigrationRunStatus.Running));
        return runId;
    }

    private async Task<JsonNode> CancelAsync(int runId)
    {
        // Cancel is posted while the gate is closed. The gate then opens so held requests
        // complete, and the wait runs until isFinal.
        var cancelled = await PostAsync("Cancel", ("id", runId.ToString()));
        _fixture.OpenGate();
        Assert.True((bool)cancelled["success"]);
        return await WaitForStatusAsync(runId, status => (bool)status["isFinal"]);
    }

    /// <summary>Creates a run of the steps without starting it.</summary>
    private Task<MigrationRun> CreateRunAsync(params MigrationStepType[] steps) =>
        _fixture.Host.WithScopeAsync(async provider => await provider.GetRequiredService<MigrationRunService>()
            .CreateRunAsync(1, _fixture.Shop.BaseUrl, MigrationRunMode.Import, steps,
                MigrationSettingsService.ToOptionsJson(await provider.GetRequiredService<MigrationSettingsService>().LoadAsync(1)), 1));

    /// <summary>Runs only the Shop step through the job runner and waits until it ends.</summary>
    private async Task<int> RunShopStepAsync()
    {
        var run = await CreateRunAsync(MigrationStepType.Shop);
        // The runner must accept the run; the helper then waits for a final status without
        // checking which one.
        Assert.True(await _fixture.Host.WithScopeAsync(provider => provider.GetRequiredService<MigrationJobRunner>().TryStartAsync(run.Id)));
        await WaitForStatusAsync(run.Id, status => (bool)status["isFinal"]);
        return run.Id;
    }

    [Fact]
    public async Task PreviewShowsTheCountsOfTheDataFile()
    {
        // The preview returns a count per step, and the Manufacturers count must equal the
        // manufacturer rows in the shop data.
        var preview = await PostAsync("Preview", ("Steps", "3"));

        Assert.True((bool)preview["success"]);
        var manufacturers = preview["counts"].AsArray().Single(count => (int)count["stepTypeId"] == (int)MigrationStepType.Manufacturers);
        Assert.Equal(_fixture.Shop.Rows("manufacturers").Count, (int)manufacturers["count"]);
    }

    [Fact]
    public async Task ShopOnlyRunCompletesAndItsViewShowsStepsCountsAndLogs()
    {
        var runId = await RunShopStepAsync();

        // An always-true predicate returns the current status at once.
        var status = await WaitForStatusAsync(runId, _ => true);
        Assert.True(StatusIs(status, MigrationRunStatus.Completed), (string)status["lastError"]);
        var step = Assert.Single(status["steps"].AsArray());
        Assert.Equal((int)MigrationStepType.Shop, (int)step["stepTypeId"]);
        Assert.NotEmpty(status["lastLogs"].AsArray());

        var view = await _fixture.Host.Client.GetStringAsync($"/Admin/PrestashopMigrationRun/View/{runId}");
        // The run view renders each step as a table row with exactly this cell order.
        Assert.Contains($"<td>{step["name"]}</td><td>{step["status"]}</td><td>{step["expected"]}</td><td>{step["extracted"]}</td><td>{step["processed"]}</td>", view);
        // Log messages appear HTML-encoded in the view.
        Assert.Contains(HtmlEncoder.Default.Encode((string)status["lastLogs"][0]["message"]), view);
    }

    [Fact]
    public async Task LogPageListsTheLinesOfARunFilteredByLevelAndText()
    {
        var runId = await RunShopStepAsync();
        await _fixture.Host.WithScopeAsync(async provider =>
        {
            // Adds a Warning line with null settings so the level and text filters have a known
            // match.
            await provider.GetRequiredService<MigrationLogService>().LogAsync(null, runId, MigrationStepType.Shop, MigrationLogLevel.Warning, "A warning of the log page");
            return 0;
        });

        var page = await _fixture.Host.Client.GetStringAsync($"/Admin/PrestashopMigrationLog/List?runId={runId}");
        Assert.Contains($"id=\"RunId\" name=\"RunId\" value=\"{runId}\"", page);
        // Local function that posts the filters plus RunId and a Length of 100 to LogList and
        // returns the data array.
        async Task<JsonArray> LogsAsync(params (string, string)[] filters) =>
            (await PostToAsync("PrestashopMigrationLog/LogList", filters.Append(("RunId", runId.ToString())).Append(("Length", "100")).ToArray()))["data"].AsArray();

        var all = await LogsAsync();
        Assert.True(all.Count > 1);
        Assert.All(all, log => Assert.Equal(runId, (int)log["runId"]));
        var warning = ("LogLevelId", ((int)MigrationLogLevel.Warning).ToString());
        Assert.All(await LogsAsync(warning), log => Assert.Equal((int)MigrationLogLevel.Warning, (int)log["logLevelId"]));
        // Level and text filters combine, so only the added warning matches both.
        Assert.Equal("A warning of the log page", (string)Assert.Single(await LogsAsync(warning, ("SearchText", "of the log page")))["message"]);
        Assert.Empty(await LogsAsync(warning, ("SearchText", "Starting")));
        // Exactly one line of the run contains "Starting", and it begins with it.
        Assert.StartsWith("Starting", (string)Assert.Single(await LogsAsync(("SearchText", "Starting")))["message"]);
    }

    [Fact]
    public async Task RunningRunPausesResumesAndCancels()
    {
        var runId = await StartRunningAsync();

        // Pause is requested while a shop request is held. Opening the gate lets the run get past
        // it and reach Paused.
        Assert.True((bool)(await PostAsync("Pause", ("id", runId.ToString())))["success"]);
        _fixture.OpenGate();
        Assert.True(StatusIs(await WaitForStatusAsync(runId, status => !StatusIs(status, MigrationRunStatus.Running)), MigrationRunStatus.Paused));

        // Closes the gate again before Resume so the resumed run is held and can be seen as
        // Running.
        _fixture.CloseGate();
        Assert.True((bool)(await PostAsync("Resume", ("id", runId.ToString())))["success"]);
        Assert.True(StatusIs(await WaitForStatusAsync(runId, status => StatusIs(status, MigrationRunStatus.Running)), MigrationRunStatus.Running));

        // a paused run, which nothing executes, is cancelled with its unfinished step and its summary
        Assert.True((bool)(await PostAsync("Pause", ("id", runId.ToString())))["success"]);
        _fixture.OpenGate();
        Assert.True(StatusIs(await WaitForStatusAsync(runId, status => !StatusIs(status, MigrationRunStatus.Running)), MigrationRunStatus.Paused));
        var cancelled = await CancelAsync(runId);
        Assert.True(StatusIs(cancelled, MigrationRunStatus.Cancelled));
        Assert.Contains(cancelled["steps"].AsArray(), step => (int)step["statusId"] == (int)MigrationStepStatus.Cancelled);
        // No step may remain in an unfinished status, taken as any id above 0 and below
        // Completed's.
        Assert.DoesNotContain(cancelled["steps"].AsArray(), step => (int)step["statusId"] is > 0 and < (int)MigrationStepStatus.Completed);
        Assert.Equal(nameof(MigrationRunStatus.Cancelled), (string)JsonNode.Parse((string)cancelled["summaryJson"])["status"]);
        var view = await _fixture.Host.Client.GetStringAsync($"/Admin/PrestashopMigrationRun/View/{runId}");
        // A cancelled run's view shows the Resume button as disabled.
        Assert.Matches("<button [^>]*disabled=\"disabled\">Resume</button>", view);
    }

    [Fact]
    public async Task SecondStartWhileARunExecutesIsRefused()
    {
        var runId = await StartRunningAsync();

        // The first run is still held, so this Start must be refused.
        var second = await PostAsync("Start", ("Steps", ((int)MigrationStepType.Manufacturers).ToString()));

        // Cancels before asserting so a failed assertion cannot leave the first run held for later
        // tests.
        await CancelAsync(runId);
        Assert.False((bool)second["success"]);
        Assert.Equal("Plugins.Misc.PrestashopMigrationToolkit.Failure.Running", (string)second["message"]);
    }

    [Fact]
    public async Task RunListPages()
    {
        await CreateRunAsync(MigrationStepType.Manufacturers);
        await CreateRunAsync(MigrationStepType.Categories);

        // Pages of one row each: Start is the row offset, and Draw comes back as a string.
        var first = await PostAsync("RunList", ("Start", "0"), ("Length", "1"), ("Draw", "1"));
        var second = await PostAsync("RunList", ("Start", "1"), ("Length", "1"), ("Draw", "2"));

        // The total is at least 2 rather than exactly 2, because other tests on the shared host
        // also add runs.
        Assert.True((int)first["recordsTotal"] >= 2);
        Assert.Equal("2", (string)second["draw"]);
        Assert.NotEqual((int)Assert.Single(first["data"].AsArray())["id"], (int)Assert.Single(second["data"].AsArray())["id"]);
    }

    [Fact]
    public async Task DeleteStagingAndDeleteRemoveWhatTheySay()
    {
        var run = await CreateRunAsync(MigrationStepType.Manufacturers);
        // Marks the run Completed and gives it one staging row and one log line before the
        // deletes.
        await _fixture.Host.WithScopeAsync(async provider =>
        {
            run.Status = MigrationRunStatus.Completed;
            await provider.GetRequiredService<MigrationRunService>().UpdateRunAsync(run);
            await provider.GetRequiredService<MigrationStagingService>().InsertBatchAsync(
                [new MigrationStaging { RunId = run.Id, StepTypeId = (int)MigrationStepType.Manufacturers, PrestashopId = "manufacturers/1" }]);
            await provider.GetRequiredService<MigrationLogService>().LogAsync(new PrestashopMigrationSettings(), run.Id, null, MigrationLogLevel.Error, "logged");
            return 0;
        });

        // DeleteStaging removes only the run's staging rows and keeps the run.
        Assert.True((bool)(await PostAsync("DeleteStaging", ("id", run.Id.ToString())))["success"]);
        Assert.DoesNotContain(await _fixture.Host.RowsAsync<MigrationStaging>(), row => row.RunId == run.Id);
        Assert.Contains(await _fixture.Host.RowsAsync<MigrationRun>(), row => row.Id == run.Id);

        // Delete removes the run along with its log lines.
        Assert.True((bool)(await PostAsync("Delete", ("id", run.Id.ToString())))["success"]);
        Assert.DoesNotContain(await _fixture.Host.RowsAsync<MigrationRun>(), row => row.Id == run.Id);
        Assert.DoesNotContain(await _fixture.Host.RowsAsync<MigrationLog>(), row => row.RunId == run.Id);
    }

    [Fact]
    public async Task SummaryDownloads()
    {
        var runId = await RunShopStepAsync();
        var summary = (await _fixture.Host.RowsAsync<MigrationRun>()).Single(run => run.Id == runId).SummaryJson;

        var response = await _fixture.Host.Client.GetAsync($"/Admin/PrestashopMigrationRun/DownloadSummary/{runId}");

        // The file is named <runId>.summary.json, and its body equals the stored SummaryJson
        // exactly.
        Assert.Equal($"{runId}.summary.json", response.Content.Headers.ContentDisposition.FileName);
        Assert.Equal(summary, await response.Content.ReadAsStringAsync());
    }
}
