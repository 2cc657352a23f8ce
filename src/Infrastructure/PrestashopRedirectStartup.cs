using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Infrastructure;

/// <summary>
/// Registers the Prestashop migration redirect middleware in the application pipeline.
/// </summary>
public class PrestashopRedirectStartup : INopStartup
{
    /// <summary>
    /// Adds services required for the plugin to the application services.
    /// </summary>
    /// <param name="services">Collection of service descriptors.</param>
    /// <param name="configuration">Configuration root of the application.</param>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
    }

    /// <summary>
    /// Configures the request pipeline. Runs at ORDER 101 - before the common nopCommerce
    /// middleware (ORDER 200) and therefore before routing, localization and static files, so a
    /// matched old URL is answered with a single 301/302 and no page rendering.
    /// </summary>
    /// <param name="application">Configure the application builder.</param>
    public void Configure(IApplicationBuilder application)
    {
        application.UseMiddleware<PrestashopRedirectMiddleware>();
    }

    /// <summary>
    /// Gets order of this startup instance.
    /// </summary>
    public int Order => 101;
}
