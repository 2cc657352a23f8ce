using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// What the dashboard posts to preview or start a run
/// </summary>
public record StartRunModel : BaseNopModel
{
    /// <summary>
    /// Gets or sets the first order date to import (admin time zone), or null to keep the setting
    /// </summary>
    public DateTime? OrdersFromDate { get; set; }

    /// <summary>
    /// Gets or sets the last order date to import (admin time zone, whole day), or null to keep the setting
    /// </summary>
    public DateTime? OrdersToDate { get; set; }

    /// <summary>
    /// Gets or sets the ids of the selected steps
    /// </summary>
    public IList<int> Steps { get; set; } = new List<int>();

    /// <summary>
    /// Gets or sets whether the run only extracts (preview mode)
    /// </summary>
    public bool DryRun { get; set; }
}
