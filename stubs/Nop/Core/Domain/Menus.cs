// Stand-in for nopCommerce (Nop.Core.Domain.Menus).
namespace Nop.Core.Domain.Menus;

public class Menu : BaseEntity
{
    public string Name { get; set; }
    public int MenuTypeId { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }
    public int DisplayOrder { get; set; }
    public bool DisplayAllCategories { get; set; }

    public MenuType MenuType
    {
        get => (MenuType)MenuTypeId;
        set => MenuTypeId = (int)value;
    }
}

public enum MenuType
{
    Dropdown = 10
}
