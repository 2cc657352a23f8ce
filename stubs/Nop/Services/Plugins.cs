// Stand-in for nopCommerce (Nop.Services.Plugins): the plugin base class and the record of which
// plugins are installed.
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Core.Domain.Plugins
{
    /// <summary>An installed plugin and the version it was installed or updated at.</summary>
    public class InstalledPlugin : BaseEntity
    {
        public string SystemName { get; set; }
        public string Version { get; set; }
    }
}

namespace Nop.Services.Plugins
{
    using Nop.Core.Domain.Plugins;

    public enum LoadPluginsMode
    {
        All = 0,
        InstalledOnly = 10,
        NotInstalledOnly = 20
    }

    public interface IPlugin
    {
        string GetConfigurationPageUrl();
        PluginDescriptor PluginDescriptor { get; set; }
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public interface IMiscPlugin : IPlugin
    {
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;

        public virtual PluginDescriptor PluginDescriptor { get; set; }

        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;

        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    /// <summary>What the host knows of a plugin.</summary>
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Group { get; set; }
        public string Version { get; set; }
        public Type PluginType { get; set; }
        public bool Installed { get; set; }
    }

    public interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
            LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly, Customer customer = null, int storeId = 0, string group = null)
            where TPlugin : class, IPlugin;
    }

    public class PluginService : IPluginService
    {
        private readonly IRepository<InstalledPlugin> _installedPluginRepository;

        public PluginService(IRepository<InstalledPlugin> installedPluginRepository)
        {
            _installedPluginRepository = installedPluginRepository;
        }

        /// <summary>The plugins the host loaded, set at start.</summary>
        public static List<PluginDescriptor> Descriptors { get; } = new();

        public async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
            LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly, Customer customer = null, int storeId = 0, string group = null)
            where TPlugin : class, IPlugin
        {
            // This stub ignores TPlugin, customer, storeId and group, unlike nopCommerce, which
            // also filters the descriptor by plugin type, customer, store and group.
            var descriptor = Descriptors.FirstOrDefault(d => d.SystemName.Equals(systemName, StringComparison.OrdinalIgnoreCase));
            if (descriptor == null)
                return null;
            descriptor.Installed = await _installedPluginRepository.Table.AnyAsync(p => p.SystemName == descriptor.SystemName);
            return loadMode switch
            {
                LoadPluginsMode.InstalledOnly when !descriptor.Installed => null,
                LoadPluginsMode.NotInstalledOnly when descriptor.Installed => null,
                _ => descriptor
            };
        }
    }
}
