/*
 * Describes one log entry for display. The step type, log level and entity type each appear twice:
 * as a numeric id and as a separate text field. Labels come from localized resource keys given by
 * the attributes.
 */
using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;

public record LogModel : BaseNopEntityModel
{
	[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Log.RunId")]
	public int RunId { get; set; }

	/// <summary>
	/// Numeric id kept next to the StepType text; nothing in this record keeps the two in step.
	/// </summary>
	public int StepTypeId { get; set; }

	[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Log.StepType")]
	public string StepType { get; set; }

	public int LogLevelId { get; set; }

	[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Log.LogLevel")]
	public string LogLevel { get; set; }

	public int EntityTypeId { get; set; }

	[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Log.EntityType")]
	public string EntityType { get; set; }

	/// <summary>
	/// The source-side id is held as text, while the matching nop-side id below is an int.
	/// </summary>
	[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Log.PrestashopId")]
	public string PrestashopId { get; set; }

	[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Log.NopEntityId")]
	public int NopEntityId { get; set; }

	[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Log.Message")]
	public string Message { get; set; }

	[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Log.Details")]
	public string Details { get; set; }

	[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Log.CreatedOn")]
	public DateTime CreatedOn { get; set; }
}
