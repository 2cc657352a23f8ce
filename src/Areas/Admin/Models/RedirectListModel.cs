/*
 * Carries one page of RedirectModel rows as a nopCommerce paged list.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;

public record RedirectListModel : BasePagedListModel<RedirectModel>
{
}
