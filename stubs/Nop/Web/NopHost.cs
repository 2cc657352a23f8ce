// Stand-in for the nopCommerce engine: builds the web app around a plugin - database, services,
// the plugin's startups, route providers, controllers and runtime-compiled views - and installs
// or updates the plugin at start.
using System.Reflection;
using System.Text.Json;
using FluentMigrator;
using FluentMigrator.Runner;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Services.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Plugins;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Framework.Validators;

namespace Nop.Web.Framework.Infrastructure;

public static class NopHost
{
    private static readonly List<INopStartup> _startups = new();

    private static IEnumerable<Type> TypesOf(IEnumerable<Assembly> assemblies) =>
        assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition);

    /// <summary>Registers the host's services and the plugin's.</summary>
    public static WebApplicationBuilder AddNop(this WebApplicationBuilder builder, params Assembly[] pluginAssemblies)
    {
        _startups.Clear();
        PluginService.Descriptors.Clear();
        var services = builder.Services;
        var configuration = builder.Configuration;
        var hostAssembly = typeof(NopHost).Assembly;
        var allTypes = TypesOf(pluginAssemblies.Prepend(hostAssembly)).ToList();

        var path = configuration["Nop:DatabasePath"] ?? Path.Combine("App_Data", "nop.db");
        path = Path.GetFullPath(path, builder.Environment.ContentRootPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var connectionString = new SqliteConnectionStringBuilder { DataSource = path, DefaultTimeout = 60 }.ToString();

        var entityTypes = allTypes.Where(t => t.IsSubclassOf(typeof(BaseEntity))).ToList();
        var nameCompatibilities = allTypes.Where(t => typeof(INameCompatibility).IsAssignableFrom(t))
            .Select(t => (INameCompatibility)Activator.CreateInstance(t)).ToList();
        // The data lives in one SQLite file under the content root, a provider that nopCommerce
        // itself does not offer; its own data providers are SQL Server, MySQL and PostgreSQL.
        var dataProvider = new NopDataProvider(connectionString, entityTypes, nameCompatibilities);
        services.AddSingleton(dataProvider);
        services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
        var builders = allTypes.Where(t => typeof(IEntityBuilder).IsAssignableFrom(t)).ToList();
        FluentMigratorExtensions.TableNameResolver = dataProvider.GetTableName;
        FluentMigratorExtensions.BuilderResolver = type =>
        {
            var builderType = builders.FirstOrDefault(b => b.BaseType is { IsGenericType: true } bt && bt.GetGenericArguments()[0] == type);
            return builderType == null ? null : (IEntityBuilder)Activator.CreateInstance(builderType);
        };

        services.AddFluentMigratorCore()
            .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(connectionString)
                .ScanIn(pluginAssemblies.Append(hostAssembly).ToArray()).For.Migrations());

        services.AddHttpContextAccessor();
        services.AddHttpClient();
        services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();

        // host services: each class of the stand-in serves the Nop interfaces it implements
        foreach (var type in TypesOf([hostAssembly]).Where(t => t.IsPublic && !t.IsSubclassOf(typeof(BaseEntity))))
        {
            foreach (var contract in type.GetInterfaces().Where(i => i.Namespace?.StartsWith("Nop.") == true && i != typeof(ISettings)))
            {
                if (contract == typeof(IStaticCacheManager) || contract.IsGenericType)
                    continue;
                services.AddScoped(contract, type);
            }
        }

        // settings classes, loaded for the current store
        foreach (var settingsType in allTypes.Where(t => typeof(ISettings).IsAssignableFrom(t)))
        {
            services.AddScoped(settingsType, provider =>
            {
                var storeId = provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult()?.Id ?? 0;
                return provider.GetRequiredService<ISettingService>().LoadSettingAsync(settingsType, storeId).GetAwaiter().GetResult();
            });
        }

        // plugin parts: startups, route providers, the plugin class, schedule tasks
        foreach (var type in TypesOf(pluginAssemblies))
        {
            if (typeof(INopStartup).IsAssignableFrom(type))
                _startups.Add((INopStartup)Activator.CreateInstance(type));
            if (typeof(IRouteProvider).IsAssignableFrom(type))
                services.AddSingleton(typeof(IRouteProvider), type);
            if (typeof(IPlugin).IsAssignableFrom(type) || typeof(IScheduleTask).IsAssignableFrom(type))
                services.AddScoped(type);
        }
        _startups.Sort((a, b) => a.Order.CompareTo(b.Order));
        foreach (var startup in _startups)
            startup.ConfigureServices(services, configuration);

        var mvc = services.AddControllersWithViews();
        services.AddNopValidators(allTypes);
        foreach (var assembly in pluginAssemblies.Append(hostAssembly))
            mvc.AddApplicationPart(assembly);
        mvc.AddRazorRuntimeCompilation(options => options.FileProviders.Add(new PhysicalFileProvider(AppContext.BaseDirectory)));

        if (!bool.TryParse(configuration["Nop:RunScheduleTasks"], out var runTasks) || runTasks)
            services.AddHostedService<ScheduleTaskRunner>();

        foreach (var pluginType in TypesOf(pluginAssemblies).Where(t => typeof(IPlugin).IsAssignableFrom(t)))
            PluginService.Descriptors.Add(ReadDescriptor(pluginType));
        return builder;
    }

    /// <summary>Reads the plugin's plugin.json from its Plugins folder in the output.</summary>
    private static PluginDescriptor ReadDescriptor(Type pluginType)
    {
        var file = Directory.Exists(Path.Combine(AppContext.BaseDirectory, "Plugins"))
            ? Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Plugins"), "plugin.json", SearchOption.AllDirectories)
                .FirstOrDefault(f => File.ReadAllText(f).Contains(pluginType.Assembly.GetName().Name))
            : null;
        // A plugin with no plugin.json is still loaded here, named after its type's full name with
        // version "1.00". nopCommerce finds plugins only through their plugin.json descriptors.
        // Here a descriptor file is picked when its text contains the plugin assembly's name.
        var descriptor = file == null ? new PluginDescriptor() : JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(file));
        descriptor.SystemName ??= pluginType.FullName;
        descriptor.Version ??= "1.00";
        descriptor.PluginType = pluginType;
        return descriptor;
    }

    /// <summary>Prepares the database, installs or updates the plugins, and sets up the pipeline.</summary>
    public static async Task UseNopAsync(this WebApplication app)
    {
        EngineContext.Current.ServiceProvider = app.Services;
        using (var scope = app.Services.CreateScope())
        {
            var provider = scope.ServiceProvider;
            var runner = provider.GetRequiredService<IMigrationRunner>();
            if (!runner.Processor.TableExists(null, nameof(Nop.Core.Domain.Stores.Store)))
            {
                // On the first start, when no Store table exists yet, the host creates its tables
                // and seeds them here. nopCommerce instead creates and fills its database through
                // its installation page.
                runner.Up(new HostSchemaMigration());
                await NopSeed.SeedAsync(provider);
            }

            // Every plugin found in the given assemblies is installed or updated on each start. In
            // nopCommerce a plugin is installed only when an administrator picks it in the plugin
            // list, and the change takes effect at the next restart.
            foreach (var descriptor in PluginService.Descriptors)
                await InstallOrUpdateAsync(provider, descriptor);
        }

        foreach (var startup in _startups.Where(s => s.Order < 1000))
            startup.Configure(app);
        app.UseStaticFiles();
        app.UseRouting();
        foreach (var routeProvider in app.Services.GetServices<IRouteProvider>().OrderByDescending(r => r.Priority))
            routeProvider.RegisterRoutes(app);
        app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
        app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
        foreach (var startup in _startups.Where(s => s.Order >= 1000))
            startup.Configure(app);
    }

    /// <summary>Installs a plugin not installed yet (its Installation migrations, then InstallAsync),
    /// or updates one whose version changed (its Update migrations, then UpdateAsync).</summary>
    public static async Task InstallOrUpdateAsync(IServiceProvider provider, PluginDescriptor descriptor)
    {
        var repository = provider.GetRequiredService<IRepository<InstalledPlugin>>();
        var installed = await repository.Table.FirstOrDefaultAsync(p => p.SystemName == descriptor.SystemName);
        if (installed != null && installed.Version == descriptor.Version)
        {
            descriptor.Installed = true;
            return;
        }

        RunMigrations(provider, descriptor.PluginType.Assembly,
            installed == null ? MigrationProcessType.Installation : MigrationProcessType.Update);
        var plugin = (IPlugin)provider.GetRequiredService(descriptor.PluginType);
        plugin.PluginDescriptor = descriptor;
        if (installed == null)
        {
            await plugin.InstallAsync();
            await repository.InsertAsync(new InstalledPlugin { SystemName = descriptor.SystemName, Version = descriptor.Version });
        }
        else
        {
            await plugin.UpdateAsync(installed.Version, descriptor.Version);
            installed.Version = descriptor.Version;
            await repository.UpdateAsync(installed);
        }
        descriptor.Installed = true;
    }

    /// <summary>Uninstalls a plugin: UninstallAsync, then its Installation migrations down.</summary>
    public static async Task UninstallAsync(IServiceProvider provider, PluginDescriptor descriptor)
    {
        var plugin = (IPlugin)provider.GetRequiredService(descriptor.PluginType);
        plugin.PluginDescriptor = descriptor;
        await plugin.UninstallAsync();
        var runner = provider.GetRequiredService<IMigrationRunner>();
        foreach (var migration in Migrations(descriptor.PluginType.Assembly, MigrationProcessType.Installation).Reverse())
            runner.Down(migration);
        var repository = provider.GetRequiredService<IRepository<InstalledPlugin>>();
        await repository.DeleteAsync(p => p.SystemName == descriptor.SystemName);
        descriptor.Installed = false;
    }

    private static IEnumerable<IMigration> Migrations(Assembly assembly, MigrationProcessType processType) =>
        assembly.GetTypes()
            .Select(t => (Type: t, Attribute: t.GetCustomAttribute<NopMigrationAttribute>()))
            .Where(m => m.Attribute != null && m.Attribute.TargetMigrationProcess == processType)
            .OrderBy(m => m.Attribute.Version)
            .Select(m => (IMigration)Activator.CreateInstance(m.Type));

    private static void RunMigrations(IServiceProvider provider, Assembly assembly, MigrationProcessType processType)
    {
        var runner = provider.GetRequiredService<IMigrationRunner>();
        foreach (var migration in Migrations(assembly, processType))
            runner.Up(migration);
    }

    /// <summary>Creates the host's entity tables.</summary>
    private class HostSchemaMigration : Migration
    {
        public override void Up()
        {
            var tableFor = typeof(FluentMigratorExtensions).GetMethod(nameof(FluentMigratorExtensions.TableFor));
            foreach (var type in TypesOf([typeof(NopHost).Assembly]).Where(t => t.IsSubclassOf(typeof(BaseEntity))))
                tableFor.MakeGenericMethod(type).Invoke(null, [Create]);
        }

        public override void Down()
        {
        }
    }
}
