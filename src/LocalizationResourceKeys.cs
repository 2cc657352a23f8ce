namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit;

/// <summary>
/// Names of locale resources the admin pages read by constant.
/// </summary>
public static class LocalizationResourceKeys
{
    #region Settings page

    /// <summary>
    /// Warning shown after saving when migration is enabled but the store URL or webservice key is missing.
    /// </summary>
    public const string WarningCredentialsMissing = "Admin.ZENDATRA.PrestashopMigration.Warning.CredentialsMissing";

    #endregion
}
