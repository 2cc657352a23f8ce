using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// One page of the id map grid
/// </summary>
public record MapListModel : BasePagedListModel<MapModel>
{
}
