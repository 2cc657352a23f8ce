using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// The progress of one step of a run
/// </summary>
public record StepProgressModel : BaseNopModel
{
    /// <summary>
    /// Gets or sets the step type id
    /// </summary>
    public int StepTypeId { get; set; }

    /// <summary>
    /// Gets or sets the step name
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the step status id
    /// </summary>
    public int StatusId { get; set; }

    /// <summary>
    /// Gets or sets the step status
    /// </summary>
    public string Status { get; set; }

    /// <summary>
    /// Gets or sets the expected number of source rows, when known
    /// </summary>
    public int? Expected { get; set; }

    /// <summary>
    /// Gets or sets the number of extracted rows
    /// </summary>
    public int Extracted { get; set; }

    /// <summary>
    /// Gets or sets the number of processed rows
    /// </summary>
    public int Processed { get; set; }

    /// <summary>
    /// Gets or sets the number of inserted rows
    /// </summary>
    public int Succeeded { get; set; }

    /// <summary>
    /// Gets or sets the number of updated rows
    /// </summary>
    public int Updated { get; set; }

    /// <summary>
    /// Gets or sets the number of skipped rows
    /// </summary>
    public int Skipped { get; set; }

    /// <summary>
    /// Gets or sets the number of failed rows
    /// </summary>
    public int Failed { get; set; }

    /// <summary>
    /// Gets or sets the share of processed rows, 0 to 100
    /// </summary>
    public int Percent { get; set; }

    /// <summary>
    /// Gets or sets the step message
    /// </summary>
    public string Message { get; set; }

    /// <summary>
    /// Gets or sets the step's last error
    /// </summary>
    public string LastError { get; set; }
}
