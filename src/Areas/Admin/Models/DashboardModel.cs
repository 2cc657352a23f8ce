using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// The run dashboard
/// </summary>
public record DashboardModel : BaseNopModel
{
    /// <summary>
    /// Gets or sets the store scope the admin works in
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    /// <summary>
    /// Gets or sets the nop store the plugin migrates into
    /// </summary>
    public int TargetStoreId { get; set; }

    /// <summary>
    /// Gets or sets the target store name
    /// </summary>
    public string TargetStoreName { get; set; }

    /// <summary>
    /// Gets or sets whether a store must be chosen first (multi-store nop, "all stores" scope)
    /// </summary>
    public bool ChooseStoreWarning { get; set; }

    /// <summary>
    /// Gets or sets whether the plugin is enabled
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Gets or sets whether the shop URL and key are set
    /// </summary>
    public bool IsConfigured { get; set; }

    /// <summary>
    /// Gets or sets the PrestaShop shop URL
    /// </summary>
    public string ShopUrl { get; set; }

    /// <summary>
    /// Gets or sets the first order date to import (admin time zone)
    /// </summary>
    public DateTime? OrdersFromDate { get; set; }

    /// <summary>
    /// Gets or sets the last order date to import (admin time zone)
    /// </summary>
    public DateTime? OrdersToDate { get; set; }

    /// <summary>
    /// Gets or sets the run grid search
    /// </summary>
    public RunSearchModel RunSearch { get; set; } = new();

    /// <summary>
    /// Gets or sets the last connection check
    /// </summary>
    public ConnectionInfoModel Connection { get; set; }

    /// <summary>
    /// Gets or sets the connection error
    /// </summary>
    public string ConnectionError { get; set; }

    /// <summary>
    /// Gets or sets the step checklist
    /// </summary>
    public IList<StepSelectionModel> Steps { get; set; } = new List<StepSelectionModel>();

    /// <summary>
    /// Gets or sets the id of the target store's latest run, 0 when none
    /// </summary>
    public int LatestRunId { get; set; }

    /// <summary>
    /// Gets or sets whether a run of another store is executing
    /// </summary>
    public bool OtherRunExecuting { get; set; }
}
