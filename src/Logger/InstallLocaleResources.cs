using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Logger;

/// <summary>
/// Installs, updates and removes the plugin's locale resources through the localization service.
/// The resource texts do not ship with this source, so the set is empty and a label shows its key.
/// </summary>
public static class InstallLocaleResources
{
    #region Fields

    private static readonly IDictionary<string, string> _resources = new Dictionary<string, string>();

    #endregion

    #region Methods

    /// <summary>Adds the plugin's resources.</summary>
    public static Task InstallAsync() =>
        EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(_resources);

    /// <summary>Adds missing resources and refreshes changed ones.</summary>
    public static Task UpdateAsync() => InstallAsync();

    /// <summary>Deletes the resources whose names start with the prefix.</summary>
    public static Task UnInstallAsync(string prefix) =>
        EngineContext.Current.Resolve<ILocalizationService>().DeleteLocaleResourcesAsync(prefix);

    #endregion
}
