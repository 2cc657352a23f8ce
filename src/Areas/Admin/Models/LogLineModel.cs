using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// One log line shown on the run view
/// </summary>
public record LogLineModel : BaseNopEntityModel
{
    /// <summary>
    /// Gets or sets the time (admin time zone, formatted)
    /// </summary>
    public string CreatedOn { get; set; }

    /// <summary>
    /// Gets or sets the log level id
    /// </summary>
    public int LevelId { get; set; }

    /// <summary>
    /// Gets or sets the log level
    /// </summary>
    public string Level { get; set; }

    /// <summary>
    /// Gets or sets the message
    /// </summary>
    public string Message { get; set; }
}
