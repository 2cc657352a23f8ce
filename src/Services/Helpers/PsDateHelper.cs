/*
 * Converts PrestaShop date strings to UTC DateTime values and back, using an optional time zone
 * that FindTimeZone resolves from a system id. Parse rejects blanks, zero dates and years before
 * 1753. It treats values without a zone as local to the given zone, or as UTC when no zone is
 * given.
 */
using System.Globalization;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;

/// <summary>
/// Class Ps Date Helper
/// </summary>
public static class PsDateHelper
{
    #region Consts

    /// <summary>
    /// TryParseExact tries these formats in order; for the time-only entries .NET fills in the
    /// current date.
    /// </summary>
    private static readonly string[] _formats =
    [
        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-dd HH:mm",
        "yyyy-MM-dd",
        "HH:mm:ss",
        "HH:mm",
    ];

    #endregion

    #region Methods

    /// <summary>
    /// Finds time zone
    /// </summary>
    /// <param name="timeZoneId">Time zone id</param>
    /// <returns>The time zone info</returns>
    public static TimeZoneInfo? FindTimeZone(string? timeZoneId)
    {
        if (string.IsNullOrWhiteSpace(timeZoneId))
        {
            return null;
        }

        return TimeZoneInfo.TryFindSystemTimeZoneById(timeZoneId.Trim(), out var timeZone) ? timeZone : null;
    }

    /// <summary>
    /// Parses
    /// </summary>
    /// <param name="value">Value</param>
    /// <param name="timeZone">Time zone</param>
    /// <returns>The date time?</returns>
    public static DateTime? Parse(string? value, TimeZoneInfo? timeZone)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        value = value.Trim();
        // Values such as "0000-00-00" count as no date instead of failing to parse.
        if (value.StartsWith("0000", StringComparison.Ordinal))
        {
            return null;
        }

        if (!DateTime.TryParseExact(value, _formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed) &&
            !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out parsed))
        {
            return null;
        }

        if (parsed.Year < 1753)
        {
            return null;
        }

        if (parsed.Kind == DateTimeKind.Utc)
        {
            return parsed;
        }

        if (parsed.Kind == DateTimeKind.Local)
        {
            return parsed.ToUniversalTime();
        }

        // With no zone, an unspecified time is taken to be UTC already.
        if (timeZone is null || timeZone == TimeZoneInfo.Utc)
        {
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }

        try
        {
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified), timeZone);
        }
        catch (ArgumentException)
        {
            // ConvertTimeToUtc throws for times the zone skips, such as a daylight-saving gap, so
            // the zone's standard offset is subtracted instead; for example, 02:30 with a +1 hour
            // base offset becomes 01:30 UTC.
            return DateTime.SpecifyKind(parsed.AddHours(-timeZone.BaseUtcOffset.TotalHours), DateTimeKind.Utc);
        }
    }

    /// <summary>
    /// Converts the Ps  property
    /// </summary>
    /// <param name="utc">Utc</param>
    /// <param name="timeZone">Time zone</param>
    /// <returns>String</returns>
    public static string ToPrestashop(DateTime utc, TimeZoneInfo? timeZone)
    {
        // Without a zone, the UTC value is formatted unchanged.
        var local = timeZone is null ? utc : TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), timeZone);

        return local.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    #endregion
}
