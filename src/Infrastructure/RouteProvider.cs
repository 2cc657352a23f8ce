using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Infrastructure;

/// <summary>
/// Registers the plugin's admin-side routes (area "Admin"): the configure page and the dashboard.
/// </summary>
public class RouteProvider : IRouteProvider
{
    /// <summary>
    /// Registers the plugin routes.
    /// </summary>
    /// <param name="endpointRouteBuilder">Route builder.</param>
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        endpointRouteBuilder.MapControllerRoute(
            PrestashopMigrationDefaults.ConfigurationRouteName,
            "Admin/PrestashopMigration/Configure",
            new { controller = "PrestashopMigrationSettings", action = "Configure", area = AreaNames.ADMIN });

        endpointRouteBuilder.MapControllerRoute(
            PrestashopMigrationDefaults.DashboardRouteName,
            "Admin/PrestashopMigration/Dashboard",
            new { controller = "PrestashopMigrationRun", action = "Index", area = AreaNames.ADMIN });
    }

    /// <summary>
    /// Gets the priority of route provider.
    /// </summary>
    public int Priority => 0;
}
