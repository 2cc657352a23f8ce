/*
 * Carries one migration step's name, an optional count and an error text, keeping the step as a
 * numeric id.
 */
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;

public record ConnectionCountModel : BaseNopModel
{
	public int StepTypeId { get; set; }
	public string Name { get; set; }
	public int? Count { get; set; }
	public string Error { get; set; }

	/// <summary>
	/// Casts the stored id to the enum without checking that the value is defined.
	/// </summary>
	public MigrationStepType StepType => (MigrationStepType)StepTypeId;
}
