using System.Globalization;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;

/// <summary>
/// Class Money Helper
/// </summary>
public static class MoneyHelper
{
    #region Methods

    /// <summary>
    /// Rounds
    /// </summary>
    /// <param name="amount">Amount</param>
    /// <returns>The decimal</returns>
    public static decimal Round(decimal amount)
    {
        return Math.Round(amount, 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Parses
    /// </summary>
    /// <param name="value">Value</param>
    /// <returns>The decimal</returns>
    public static decimal? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : null;
    }

    /// <summary>
    /// Converts to primary
    /// </summary>
    /// <param name="amount">Amount</param>
    /// <param name="rate">Rate</param>
    /// <returns>The decimal</returns>
    public static decimal ToPrimary(decimal amount, decimal rate)
    {
        return Round(rate == decimal.Zero ? amount : amount * rate);
    }

    /// <summary>
    /// Formats
    /// </summary>
    /// <param name="amount">Amount</param>
    /// <param name="currencyCode">Currency code</param>
    /// <returns>String</returns>
    public static string Format(decimal amount, string currencyCode)
    {
        return $"{amount.ToString("0.00", CultureInfo.InvariantCulture)} {currencyCode}".Trim();
    }

    #endregion
}
