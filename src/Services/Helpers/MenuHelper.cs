/*
 * Switches menus' Published flag and records enough state to undo it, and checks whether every
 * category in the store came from this plugin. SetPublishedAsync keeps one map entry per menu,
 * keyed by the menu id. The entry's extra JSON holds "before.published" (state before the first
 * change), "previous.published" (state at the start of the latest run that changed it) and
 * "after.published" (the value last written). RestoreAsync reads one of the first two back from
 * that entry.
 */
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using Nop.Core.Domain.Menus;
using Nop.Services.Catalog;
using Nop.Services.Menus;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;

/// <summary>
/// Class Menu Helper
/// </summary>
public class MenuHelper
{
    #region Fields

    protected readonly ICategoryService _categoryService;
    protected readonly IMenuService _menuService;
    protected readonly MigrationMapService _mapService;

    #endregion

    #region Ctor

    public MenuHelper(
        ICategoryService categoryService,
        IMenuService menuService,
        MigrationMapService mapService)
    {
        _categoryService = categoryService;
        _menuService = menuService;
        _mapService = mapService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Determines whether empty store async
    /// </summary>
    /// <param name="storeId">Store id</param>
    /// <returns>Task bool</returns>
    public virtual async Task<bool> IsEmptyStoreAsync(int storeId)
    {
        var maps = await _mapService.GetByTypeAsync(storeId, PrestashopEntityType.Category);
        // Only category maps the plugin itself created count; categories mapped onto existing
        // records do not.
        var importedIds = maps.Where(map => map.CreatedByPlugin && map.NopEntityName == "Category").Select(map => map.NopEntityId).ToHashSet();

        // Hidden categories are included, so one category outside the set makes this false; with
        // no categories at all, All returns true.
        return (await _categoryService.GetAllCategoriesAsync(0, true)).All(category => importedIds.Contains(category.Id));
    }

    /// <summary>
    /// Gets menus async
    /// </summary>
    /// <param name="menuType">Menu type</param>
    /// <returns>Task Lit Menu</returns>
    public virtual async Task<IList<Menu>> GetMenusAsync(MenuType menuType)
    {
        return await _menuService.GetAllMenusAsync(menuType, 0, true, 0, int.MaxValue);
    }

    /// <summary>
    /// Sets published async
    /// </summary>
    /// <param name="storeId">Store id</param>
    /// <param name="runId">Run id</param>
    /// <param name="menu">Menu</param>
    /// <param name="published">Published</param>
    /// <returns>Task bool</returns>
    public virtual async Task<bool> SetPublishedAsync(int storeId, int runId, Menu menu, bool published)
    {
        var key = $"{PrestashopMigrationDefaults.NopMenuIdPrefix}{menu.Id}";

        var existing = await _mapService.GetAsync(storeId, key);
        var extra = (!string.IsNullOrEmpty(existing?.ExtraJson) ? JsonNode.Parse(existing!.ExtraJson!) as JsonObject : null) ?? [];

        // A stored after-value that differs from the menu means the flag was changed elsewhere
        // since the last write, so the menu is left as it is.
        if (extra["after.published"] is JsonValue currentPublished && currentPublished.GetValue<bool>() != menu.Published)
        {
            return false;
        }

        if (menu.Published == published)
        {
            return false;
        }

        // Written only once, so it keeps the state from before any run touched the menu.
        if (extra["before.published"] is null)
        {
            extra["before.published"] = menu.Published;
        }

        // For example, run 5 switches true to false (before=true, previous=true), then run 6
        // switches it back to true (before stays true, previous=false).
        if (existing?.RunId != runId)
        {
            extra["previous.published"] = menu.Published;
        }

        extra["after.published"] = published;
        menu.Published = published;

        await _menuService.UpdateMenuAsync(menu);
        // Saved with the created-by-plugin flag false, which RestoreAsync requires before it acts
        // on the entry.
        await _mapService.SaveAsync(storeId, PrestashopEntityType.NopMenu, key, "Menu", menu.Id, runId, false, extraJson: extra.ToJsonString());

        return true;
    }

    /// <summary>
    /// Restores async
    /// </summary>
    /// <param name="map">Map</param>
    /// <param name="beforeRun">Before run</param>
    /// <returns>Task bool</returns>
    public virtual async Task<bool> RestoreAsync(MigrationMap map, bool beforeRun)
    {
        if (map.CreatedByPlugin || map.NopEntityName != "Menu" || string.IsNullOrEmpty(map.ExtraJson))
        {
            return false;
        }

        var json = JsonNode.Parse(map.ExtraJson) as JsonObject;
        // When beforeRun is true, the state before any run is restored; otherwise the state at the
        // start of the latest run that changed the menu.
        var node = json?[beforeRun ? "before.published" : "previous.published"];
        if (node is not JsonValue value)
        {
            return false;
        }

        var menu = await _menuService.GetMenuByIdAsync(map.NopEntityId);
        if (menu is null || menu.Deleted)
        {
            return false;
        }

        menu.Published = value.GetValue<bool>();
        await _menuService.UpdateMenuAsync(menu);

        return true;
    }

    #endregion
}
