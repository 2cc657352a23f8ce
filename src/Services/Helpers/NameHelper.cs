namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;

/// <summary>
/// Class Name Helper
/// </summary>
public static class NameHelper
{
    #region Methods

    /// <summary>
    /// Splits
    /// </summary>
    /// <param name="fullName">Full name</param>
    /// <returns>The string? string</returns>
    public static (string? First, string? Last) Split(string? fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName))
        {
            return (null, null);
        }

        var parts = fullName.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        return parts.Length == 1 ? (parts[0], null) : (parts[0], parts[1]);
    }

    /// <summary>
    /// Firsts not empty
    /// </summary>
    /// <param name="values">Values</param>
    /// <returns>String</returns>
    public static string? FirstNotEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
    }

    /// <summary>
    /// Ors dash
    /// </summary>
    /// <param name="value">Value</param>
    /// <returns>String</returns>
    public static string OrDash(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) ? value.Trim() : "-";
    }

    #endregion
}
