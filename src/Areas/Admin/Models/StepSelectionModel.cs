using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// One step of the dashboard's step checklist
/// </summary>
public record StepSelectionModel : BaseNopModel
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
    /// Gets or sets the step description
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Gets or sets whether the step is checked
    /// </summary>
    public bool Selected { get; set; }

    /// <summary>
    /// Gets or sets the expected number of source rows, when known
    /// </summary>
    public int? Expected { get; set; }

    /// <summary>
    /// Gets or sets whether the step cannot be chosen
    /// </summary>
    public bool Disabled { get; set; }

    /// <summary>
    /// Gets or sets why the step cannot be chosen
    /// </summary>
    public string DisabledReason { get; set; }
}
