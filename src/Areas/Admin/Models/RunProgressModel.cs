using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// The progress of a run, shown on the run view and polled by it
/// </summary>
public record RunProgressModel : BaseNopEntityModel
{
    /// <summary>
    /// Gets or sets the run status id
    /// </summary>
    public int StatusId { get; set; }

    /// <summary>
    /// Gets or sets the run status
    /// </summary>
    public string Status { get; set; }

    /// <summary>
    /// Gets or sets the run mode id
    /// </summary>
    public int ModeId { get; set; }

    /// <summary>
    /// Gets or sets the run mode
    /// </summary>
    public string Mode { get; set; }

    /// <summary>
    /// Gets or sets the PrestaShop shop URL
    /// </summary>
    public string ShopUrl { get; set; }

    /// <summary>
    /// Gets or sets the target store name
    /// </summary>
    public string StoreName { get; set; }

    /// <summary>
    /// Gets or sets the step that is running
    /// </summary>
    public string CurrentStep { get; set; }

    /// <summary>
    /// Gets or sets the creation time (admin time zone, formatted)
    /// </summary>
    public string CreatedOn { get; set; }

    /// <summary>
    /// Gets or sets the start time (admin time zone, formatted)
    /// </summary>
    public string StartedOn { get; set; }

    /// <summary>
    /// Gets or sets the finish time (admin time zone, formatted)
    /// </summary>
    public string FinishedOn { get; set; }

    /// <summary>
    /// Gets or sets the run's last error
    /// </summary>
    public string LastError { get; set; }

    /// <summary>
    /// Gets or sets whether the run is marked running but nothing executes it any more
    /// </summary>
    public bool IsStale { get; set; }

    /// <summary>
    /// Gets or sets whether the run has ended
    /// </summary>
    public bool IsFinal { get; set; }

    /// <summary>
    /// Gets or sets whether a pause was asked for
    /// </summary>
    public bool PauseRequested { get; set; }

    /// <summary>
    /// Gets or sets whether a cancel was asked for
    /// </summary>
    public bool CancelRequested { get; set; }

    /// <summary>
    /// Gets or sets whether the run can be paused
    /// </summary>
    public bool CanPause { get; set; }

    /// <summary>
    /// Gets or sets whether the run can be resumed
    /// </summary>
    public bool CanResume { get; set; }

    /// <summary>
    /// Gets or sets whether the run can be cancelled
    /// </summary>
    public bool CanCancel { get; set; }

    /// <summary>
    /// Gets or sets whether the run can be undone
    /// </summary>
    public bool CanUndo { get; set; }

    /// <summary>
    /// Gets or sets whether the run can be deleted
    /// </summary>
    public bool CanDelete { get; set; }

    /// <summary>
    /// Gets or sets the run summary as JSON
    /// </summary>
    public string SummaryJson { get; set; }

    /// <summary>
    /// Gets or sets the number of the run's staging rows
    /// </summary>
    public int StagingRows { get; set; }

    /// <summary>
    /// Gets or sets the run time so far
    /// </summary>
    public string Elapsed { get; set; }

    /// <summary>
    /// Gets or sets the steps
    /// </summary>
    public IList<StepProgressModel> Steps { get; set; } = new List<StepProgressModel>();

    /// <summary>
    /// Gets or sets the latest log lines
    /// </summary>
    public IList<LogLineModel> LastLogs { get; set; } = new List<LogLineModel>();

    /// <summary>
    /// Gets or sets the most frequent errors of an ended run
    /// </summary>
    public IList<TopErrorModel> TopErrors { get; set; } = new List<TopErrorModel>();
}
