/*
 * Holds one redirect for the admin pages: a source path in a store, its target, kind, linked nop
 * entity, status code and hit statistics. The store, kind, entity and status code values each sit
 * beside an option list or a text label. The constructor creates both option lists empty. The
 * NopResourceDisplayName attributes take their labels from locale resource keys.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;

public record RedirectModel : BaseNopEntityModel
{
    #region Ctor

    /// <summary>
    /// Creates both option lists empty so a view can bind to them before any options are added;
    /// without this they would be null.
    /// </summary>
    public RedirectModel()
    {
        AvailableStores = new List<SelectListItem>();
        AvailableStatusCodes = new List<SelectListItem>();
    }

    #endregion
    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Redirects.Fields.StoreId")]
    public int StoreId { get; set; }
    /// <summary>
    /// Options for choosing StoreId; StoreName is a separate text field and is not derived from
    /// StoreId here.
    /// </summary>
    public IList<SelectListItem> AvailableStores { get; set; }
    public string StoreName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Redirects.Fields.SourcePath")]
    public string SourcePath { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Redirects.Fields.TargetUrl")]
    public string TargetUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Redirects.Fields.CurrentTarget")]
    public string CurrentTarget { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Redirects.Fields.Kind")]
    public int KindId { get; set; }
    /// <summary>
    /// Text label kept beside the numeric KindId; nothing in this record keeps the two in step.
    /// </summary>
    public string Kind { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Redirects.Fields.NopEntity")]
    public string NopEntityName { get; set; }
    /// <summary>
    /// Has no display attribute, unlike NopEntityName above it.
    /// </summary>
    public int NopEntityId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Redirects.Fields.FollowEntity")]
    public bool FollowEntity { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Redirects.Fields.StatusCode")]
    public int StatusCode { get; set; }
    /// <summary>
    /// Options for choosing StatusCode, created empty by the constructor.
    /// </summary>
    public IList<SelectListItem> AvailableStatusCodes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Redirects.Fields.IsActive")]
    public bool IsActive { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Redirects.Fields.HitCount")]
    public int HitCount { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Redirects.Fields.LastHit")]
    public DateTime? LastHit { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Redirects.Fields.RunId")]
    public int RunId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Redirects.Fields.CreatedOn")]
    public DateTime CreatedOn { get; set; }

    #endregion
}
