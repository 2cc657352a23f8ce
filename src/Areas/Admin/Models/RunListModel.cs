using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// One page of the run grid
/// </summary>
public record RunListModel : BasePagedListModel<RunModel>
{
}
