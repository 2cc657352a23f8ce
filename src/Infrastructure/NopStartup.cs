using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Infrastructure;

/// <summary>
/// Registers the plugin's services.
/// </summary>
public class NopStartup : INopStartup
{
    /// <summary>
    /// Adds the plugin's services to the application services.
    /// </summary>
    /// <param name="services">Collection of service descriptors.</param>
    /// <param name="configuration">Configuration root of the application.</param>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<ZENDATRALogger>();

        services.AddScoped<MigrationRunService>();
        services.AddScoped<MigrationStagingService>();
        services.AddScoped<MigrationLogService>();
        services.AddScoped<MigrationDataService>();
        services.AddScoped<MigrationMapService>();
        services.AddScoped<LocalizedHelper>();
        services.AddScoped<SlugHelper>();
        services.AddScoped<AddressHelper>();
        services.AddScoped<WeightHelper>();
        services.AddScoped<DimensionHelper>();
        services.AddScoped<MigrationServices>();
        services.AddScoped<MenuHelper>();
        services.AddScoped<MigrationRedirectService>();
        services.AddScoped<MigrationUndoService>();
        services.AddScoped<MigrationClearService>();
        services.AddScoped<MigrationEngine>();
        services.AddSingleton<MigrationJobRunner>();

        services.AddScoped<IEntityMigrator, ShopMigrator>();
        services.AddScoped<IEntityMigrator, TaxRuleGroupMigrator>();
        services.AddScoped<IEntityMigrator, ManufacturerMigrator>();
        services.AddScoped<IEntityMigrator, SupplierMigrator>();
        services.AddScoped<IEntityMigrator, CategoryMigrator>();
        services.AddScoped<IEntityMigrator, FeatureMigrator>();
        services.AddScoped<IEntityMigrator, AttributeMigrator>();
        services.AddScoped<IEntityMigrator, ProductMigrator>();
        services.AddScoped<IEntityMigrator, StockMigrator>();

        //the client and the downloader follow redirects by hand (same host only)
        services.AddHttpClient<PrestashopWebserviceClient>()
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
        services.AddHttpClient<PrestashopFileDownloader>()
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
        services.AddScoped<IPrestashopSource, PrestashopWebserviceSource>();
        services.AddScoped<MigrationSettingsService>();
        services.AddScoped<IEntityMigrator, CustomerGroupMigrator>();
        services.AddScoped<IEntityMigrator, CustomerMigrator>();
        services.AddScoped<PasswordRecoveryService>();
        services.AddScoped<IEntityMigrator, OrderMigrator>();
        services.AddScoped<IEntityMigrator, CartRuleMigrator>();
        services.AddScoped<IEntityMigrator, CmsPageMigrator>();
    }

    /// <summary>
    /// Configures the request pipeline.
    /// </summary>
    /// <param name="application">Builder for configuring the application's request pipeline.</param>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Gets order of this startup instance.
    /// </summary>
    public int Order => 3000;
}
