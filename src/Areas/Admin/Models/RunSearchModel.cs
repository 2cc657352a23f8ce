using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// What the run grid posts
/// </summary>
public record RunSearchModel : BaseSearchModel
{
    /// <summary>
    /// Gets or sets the store whose runs are listed, 0 for all
    /// </summary>
    public int StoreId { get; set; }
}
