namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;

/// <summary>
/// Thrown by a step that cannot run in this run; the engine marks the step skipped and goes on.
/// </summary>
public class MigrationStepSkippedException : Exception
{
    /// <summary>
    /// Creates the exception with the reason shown on the step.
    /// </summary>
    /// <param name="message">Why the step is skipped.</param>
    public MigrationStepSkippedException(string message) : base(message)
    {
    }
}

/// <summary>
/// Thrown by a step that must stop; the engine marks the step failed.
/// </summary>
public class MigrationStepAbortedException : Exception
{
    /// <summary>
    /// Creates the exception with the reason shown on the step.
    /// </summary>
    /// <param name="message">Why the step stops.</param>
    public MigrationStepAbortedException(string message) : base(message)
    {
    }
}

/// <summary>
/// Thrown between rows when a pause of the run was requested.
/// </summary>
public class MigrationPausedException : Exception
{
    /// <summary>
    /// Creates the exception.
    /// </summary>
    public MigrationPausedException() : base("The migration run was paused.")
    {
    }
}

/// <summary>
/// Thrown between rows when a cancellation of the run was requested.
/// </summary>
public class MigrationCancelledException : OperationCanceledException
{
    /// <summary>
    /// Creates the exception.
    /// </summary>
    public MigrationCancelledException() : base("The migration run was cancelled.")
    {
    }
}
