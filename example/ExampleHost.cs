// Host example: the web app that loads the plugin into the nopCommerce stand-in.
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit;
using Nop.Web.Framework.Infrastructure;

namespace Example;

public static class ExampleHost
{
    /// <summary>Builds the app: the stand-in host with the plugin, installed on first start.</summary>
    public static async Task<WebApplication> BuildAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.AddNop(typeof(PrestashopMigrationPlugin).Assembly);
        var app = builder.Build();
        await app.UseNopAsync();
        return app;
    }
}
