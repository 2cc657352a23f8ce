// Stand-in for nopCommerce (Nop.Web.Framework.Menu): an entry of the admin menu.
namespace Nop.Web.Framework.Menu;

public class AdminMenuItem
{
    public string SystemName { get; set; }
    public string Title { get; set; }
    public string Url { get; set; }
    public string IconClass { get; set; }
    public List<AdminMenuItem> ChildNodes { get; set; } = new();
}
