using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// One row of the run grid
/// </summary>
public record RunModel : BaseNopEntityModel
{
    /// <summary>
    /// Gets or sets the run mode id
    /// </summary>
    public int ModeId { get; set; }

    /// <summary>
    /// Gets or sets the run mode
    /// </summary>
    public string Mode { get; set; }

    /// <summary>
    /// Gets or sets the run status id
    /// </summary>
    public int StatusId { get; set; }

    /// <summary>
    /// Gets or sets the run status
    /// </summary>
    public string Status { get; set; }

    /// <summary>
    /// Gets or sets the target store name
    /// </summary>
    public string StoreName { get; set; }

    /// <summary>
    /// Gets or sets the PrestaShop shop URL
    /// </summary>
    public string ShopUrl { get; set; }

    /// <summary>
    /// Gets or sets the creation time (admin time zone)
    /// </summary>
    public DateTime CreatedOn { get; set; }

    /// <summary>
    /// Gets or sets the start time (admin time zone)
    /// </summary>
    public DateTime? StartedOn { get; set; }

    /// <summary>
    /// Gets or sets the finish time (admin time zone)
    /// </summary>
    public DateTime? FinishedOn { get; set; }

    /// <summary>
    /// Gets or sets the per-step counts as one line
    /// </summary>
    public string StepsSummary { get; set; }

    /// <summary>
    /// Gets or sets the machine that executed the run
    /// </summary>
    public string MachineName { get; set; }

    /// <summary>
    /// Gets or sets whether the run can be undone
    /// </summary>
    public bool CanUndo { get; set; }

    /// <summary>
    /// Gets or sets whether the run can be deleted
    /// </summary>
    public bool CanDelete { get; set; }
}
