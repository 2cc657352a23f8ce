using System.Diagnostics;
using System.Text.Json.Nodes;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Tests;

/// <summary>
/// The PrestaShop stand-in (stubs/Prestashop, built beside this project) as a process on a free
/// loopback port, serving its shop data file.
/// </summary>
public sealed class PrestashopStandIn : IAsyncDisposable
{
    private readonly Process _process;

    private PrestashopStandIn(Process process, string baseUrl, string dataFile)
    {
        _process = process;
        BaseUrl = baseUrl;
        Data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
    }

    /// <summary>Store URL of the shop, e.g. http://127.0.0.1:12345.</summary>
    public string BaseUrl { get; }

    /// <summary>The shop data file.</summary>
    public JsonObject Data { get; }

    /// <summary>The webservice key of the data file.</summary>
    public string Key => Data["key"]!.GetValue<string>();

    /// <summary>Rows of a resource in the data file.</summary>
    public IList<JsonObject> Rows(string resource) =>
        Data["resources"]![resource]!.AsArray().Select(row => row!.AsObject()).ToList();

    /// <summary>Folder of the stand-in built with the same configuration as the tests.</summary>
    private static string BuildDirectory()
    {
        // tests/bin/<configuration>/<framework>/ -> stubs/Prestashop/bin/<configuration>/<framework>/
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = output;
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "Prestashop")))
            root = root.Parent ?? throw new DirectoryNotFoundException("stubs/Prestashop not found above " + output.FullName);
        return Path.Combine(root.FullName, "stubs", "Prestashop", "bin", output.Parent!.Name, output.Name);
    }

    /// <summary>The stand-in's data file, parsed, to be changed and served by another stand-in.</summary>
    public static JsonObject ReadDataFile() => JsonNode.Parse(File.ReadAllText(Path.Combine(BuildDirectory(), "shop.json")))!.AsObject();

    /// <summary>Starts the stand-in on its data file (or on the given data) and waits until it answers.</summary>
    public static async Task<PrestashopStandIn> StartAsync(JsonNode data = null)
    {
        var directory = BuildDirectory();
        var dataFile = Path.Combine(directory, "shop.json");
        if (data != null)
        {
            dataFile = Path.Combine(Path.GetTempPath(), "psmig-shop-" + Guid.NewGuid().ToString("N") + ".json");
            await File.WriteAllTextAsync(dataFile, data.ToJsonString());
        }

        var baseUrl = $"http://127.0.0.1:{TestHost.FreePort()}";
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = directory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        foreach (var argument in new[] { Path.Combine(directory, "PrestashopStandIn.dll"), "--urls", baseUrl, "--ShopFile", dataFile, "--Logging:LogLevel:Default", "Warning" })
            start.ArgumentList.Add(argument);

        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        var standIn = new PrestashopStandIn(process, baseUrl, dataFile);
        using var http = new HttpClient();
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await http.GetAsync(baseUrl + "/api");
                return standIn;
            }
            catch (HttpRequestException) when (attempt < 100 && !process.HasExited)
            {
                await Task.Delay(100);
            }
        }
    }

    /// <summary>Stops the stand-in.</summary>
    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited)
            _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
        _process.Dispose();
    }
}
