using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// What the id map grid and the export post: the filters and the page
/// </summary>
public record MapSearchModel : BaseSearchModel
{
    #region Ctor

    public MapSearchModel()
    {
        AvailableStores = new List<SelectListItem>();
        AvailableEntityTypes = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the store whose rows are listed, 0 for all
    /// </summary>
    public int StoreId { get; set; }

    /// <summary>
    /// Gets or sets the stores to choose from
    /// </summary>
    public IList<SelectListItem> AvailableStores { get; set; }

    /// <summary>
    /// Gets or sets the PrestaShop entity type listed, 0 for all
    /// </summary>
    public int EntityTypeId { get; set; }

    /// <summary>
    /// Gets or sets the entity types to choose from
    /// </summary>
    public IList<SelectListItem> AvailableEntityTypes { get; set; }

    /// <summary>
    /// Gets or sets the run whose rows are listed, empty for all
    /// </summary>
    public int? RunId { get; set; }

    /// <summary>
    /// Gets or sets the text matched against the ids and handles
    /// </summary>
    public string SearchText { get; set; }

    #endregion
}
