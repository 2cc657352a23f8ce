namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Webservice <c>display</c> values the catalogue steps ask for.
/// </summary>
public static class PrestashopDisplay
{
    /// <summary>Every field of a category, translations included.</summary>
    public const string Categories = "full";
}
