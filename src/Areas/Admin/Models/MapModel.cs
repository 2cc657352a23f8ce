using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// One row of the id map grid: a PrestaShop id and the nopCommerce entity it was imported to
/// </summary>
public record MapModel : BaseNopEntityModel
{
    #region Properties

    /// <summary>
    /// Gets or sets the PrestaShop entity type id
    /// </summary>
    public int EntityTypeId { get; set; }

    /// <summary>
    /// Gets or sets the localized name of the entity type
    /// </summary>
    public string EntityType { get; set; }

    /// <summary>
    /// Gets or sets the map key ("resource/id")
    /// </summary>
    public string PrestashopId { get; set; }

    /// <summary>
    /// Gets or sets the numeric PrestaShop id
    /// </summary>
    public long PrestashopNumericId { get; set; }

    /// <summary>
    /// Gets or sets the link to the row in the PrestaShop back office, if any
    /// </summary>
    public string PrestashopAdminUrl { get; set; }

    /// <summary>
    /// Gets or sets the URL handle
    /// </summary>
    public string Handle { get; set; }

    /// <summary>
    /// Gets or sets the nopCommerce entity name
    /// </summary>
    public string NopEntityName { get; set; }

    /// <summary>
    /// Gets or sets the nopCommerce entity id
    /// </summary>
    public int NopEntityId { get; set; }

    /// <summary>
    /// Gets or sets the link to the nopCommerce edit page, if any
    /// </summary>
    public string NopEditUrl { get; set; }

    /// <summary>
    /// Gets or sets whether the plugin created the nopCommerce entity
    /// </summary>
    public bool CreatedByPlugin { get; set; }

    /// <summary>
    /// Gets or sets the store name
    /// </summary>
    public string StoreName { get; set; }

    /// <summary>
    /// Gets or sets the run that last saw the row
    /// </summary>
    public int RunId { get; set; }

    /// <summary>
    /// Gets or sets when the row was last updated, in the user's time
    /// </summary>
    public DateTime UpdatedOn { get; set; }

    #endregion
}
