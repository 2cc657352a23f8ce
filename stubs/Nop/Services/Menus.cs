// Stand-in for nopCommerce (Nop.Services.Menus): storefront menus.
using Nop.Core;
using Nop.Core.Domain.Menus;
using Nop.Data;

namespace Nop.Services.Menus;

public interface IMenuService
{
    Task<IPagedList<Menu>> GetAllMenusAsync(MenuType? menuType = null, int storeId = 0, bool showHidden = false, int pageIndex = 0, int pageSize = int.MaxValue);
    Task<Menu> GetMenuByIdAsync(int menuId);
    Task UpdateMenuAsync(Menu menu);
}

public class MenuService : IMenuService
{
    private readonly IRepository<Menu> _menuRepository;

    public MenuService(IRepository<Menu> menuRepository)
    {
        _menuRepository = menuRepository;
    }

    public Task<IPagedList<Menu>> GetAllMenusAsync(MenuType? menuType = null, int storeId = 0, bool showHidden = false, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var typeId = (int?)menuType;
        // The storeId argument is ignored in this stub, unlike nopCommerce, which limits the list
        // to menus mapped to that store.
        return _menuRepository.GetAllPagedAsync(query => query
            .Where(m => !m.Deleted && (typeId == null || m.MenuTypeId == typeId) && (showHidden || m.Published))
            .OrderBy(m => m.DisplayOrder).ThenBy(m => m.Id), pageIndex, pageSize);
    }

    public Task<Menu> GetMenuByIdAsync(int menuId) => _menuRepository.GetByIdAsync(menuId);

    public Task UpdateMenuAsync(Menu menu) => _menuRepository.UpdateAsync(menu);
}
