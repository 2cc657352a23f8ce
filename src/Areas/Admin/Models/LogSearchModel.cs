/*
 * Holds the filters for searching log entries. These are an optional creation date range, an
 * optional run id, free search text, and three numeric ids. Each of those ids is picked from its
 * own option list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models
{
	public record LogSearchModel : BaseSearchModel
	{
		/// <summary>
		/// Both date bounds are nullable and use the DateNullable editor template, so either may be
		/// left empty.
		/// </summary>
		[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Log.Search.CreatedFrom")]
		[UIHint("DateNullable")]
		public DateTime? CreatedFrom { get; set; }

		[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Log.Search.CreatedTo")]
		[UIHint("DateNullable")]
		public DateTime? CreatedTo { get; set; }

		/// <summary>
		/// RunId is nullable like the dates, while the three ids below are plain ints and hold 0
		/// when unset.
		/// </summary>
		[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Log.Search.RunId")]
		[UIHint("Int32Nullable")]
		public int? RunId { get; set; }

		[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Log.Search.StepType")]
		public int StepTypeId { get; set; }

		/// <summary>
		/// Option lists start as empty lists rather than null, so views can enumerate them even
		/// when nothing fills them.
		/// </summary>
		public IList<SelectListItem> AvailableStepTypes { get; set; } = new List<SelectListItem>();

		[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Log.Search.LogLevel")]
		public int LogLevelId { get; set; }

		public IList<SelectListItem> AvailableLogLevels { get; set; } = new List<SelectListItem>();

		[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Log.Search.EntityType")]
		public int EntityTypeId { get; set; }

		public IList<SelectListItem> AvailableEntityTypes { get; set; } = new List<SelectListItem>();

		[NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Log.Search.SearchText")]
		public string SearchText { get; set; }
	}
}
