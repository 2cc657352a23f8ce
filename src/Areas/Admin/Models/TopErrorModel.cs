using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// An error message of a run with the number of times it was logged
/// </summary>
public record TopErrorModel : BaseNopModel
{
    /// <summary>
    /// Gets or sets the message
    /// </summary>
    public string Message { get; set; }

    /// <summary>
    /// Gets or sets how many times it was logged
    /// </summary>
    public int Count { get; set; }
}
