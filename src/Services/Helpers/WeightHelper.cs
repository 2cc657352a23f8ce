/*
 * Converts weights given with a unit name into the store's base weight unit. ToBaseWeightAsync
 * multiplies by kilograms per input unit, divides by kilograms per base unit and rounds to four
 * places. GetKilogramsPerBaseUnitAsync works out that divisor once per instance and caches it,
 * including a null result. When the unit or the divisor is unknown, the value is only rounded and
 * reported as not converted.
 */
using Nop.Core.Domain.Directory;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;

/// <summary>
/// Class Weight Helper
/// </summary>
public class WeightHelper
{
    #region Fields

    protected readonly IMeasureService _measureService;
    protected readonly MeasureSettings _measureSettings;
    /// <summary>
    /// Cached divisor; null when it could not be resolved.
    /// </summary>
    private decimal? _kilogramsPerBaseUnit;
    /// <summary>
    /// Set before the lookups run, so a failed resolution is not retried for the life of the
    /// instance.
    /// </summary>
    private bool _baseUnitResolved;

    #endregion

    #region Ctor

    public WeightHelper(
        IMeasureService measureService,
        MeasureSettings measureSettings)
    {
        _measureService = measureService;
        _measureSettings = measureSettings;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets kilograms per base unit async
    /// </summary>
    /// <returns>Task decimal?</returns>
    protected async Task<decimal?> GetKilogramsPerBaseUnitAsync()
    {
        if (_baseUnitResolved)
        {
            return _kilogramsPerBaseUnit;
        }

        _baseUnitResolved = true;

        var baseMeasure = await _measureService.GetMeasureWeightByIdAsync(_measureSettings.BaseWeightId);
        // The first choice is the base measure's system keyword, looked up in the keyword table.
        if (baseMeasure is not null
            && !string.IsNullOrEmpty(baseMeasure.SystemKeyword)
            && _kilogramsPerWeightKeyword.TryGetValue(baseMeasure.SystemKeyword, out var factor))
        {
            _kilogramsPerBaseUnit = factor;
            return factor;
        }

        // Otherwise the Ratio of the measure with the keyword "KILOGRAMS" is used, but only when
        // it is positive.
        var kilogramsMeasure = await _measureService.GetMeasureWeightBySystemKeywordAsync("KILOGRAMS");
        if (kilogramsMeasure is not null && kilogramsMeasure.Ratio > decimal.Zero)
        {
            _kilogramsPerBaseUnit = kilogramsMeasure.Ratio;
        }

        return _kilogramsPerBaseUnit;
    }

    /// <summary>
    /// Converts the  base weight async property
    /// </summary>
    /// <param name="value">Value</param>
    /// <param name="unit">Unit</param>
    /// <returns>Task value tuple</returns>
    public virtual async Task<(decimal Weight, bool Converted)> ToBaseWeightAsync(decimal value, string? unit)
    {
        if (value == decimal.Zero)
        {
            // Zero needs no unit and counts as converted.
            return (decimal.Zero, true);
        }

        // The unit is trimmed and a trailing dot is dropped, so "g." and "Kg" both match.
        if (string.IsNullOrWhiteSpace(unit) || !_weightToKgFactor.TryGetValue(unit.Trim().TrimEnd('.'), out var kilogramsPerUnit))
        {
            return (MoneyHelper.Round(value), false);
        }

        var kilogramsPerBaseUnit = await GetKilogramsPerBaseUnitAsync();
        if (kilogramsPerBaseUnit is null or <= decimal.Zero)
        {
            return (MoneyHelper.Round(value), false);
        }

        // For example, 500 "g" with a kilogram base gives 500 × 0.001 / 1 = 0.5; 2 "lb" gives
        // 0.90718474, rounded to 0.9072.
        return (MoneyHelper.Round(value * kilogramsPerUnit / kilogramsPerBaseUnit.Value), true);
    }

    #endregion

    #region Consts

    /// <summary>
    /// Kilograms per input unit, matched without regard to case.
    /// </summary>
    private static readonly Dictionary<string, decimal> _weightToKgFactor = new(StringComparer.OrdinalIgnoreCase)
    {
        ["kg"] = 1m,
        ["kgs"] = 1m,
        ["KILOGRAMI"] = 1m,
        ["kilogram"] = 1m,
        ["kilograms"] = 1m,
        ["g"] = 0.001m,
        ["gr"] = 0.001m,
        ["gram"] = 0.001m,
        ["grams"] = 0.001m,
        ["lb"] = 0.45359237m,
        ["lbs"] = 0.45359237m,
        ["pound"] = 0.45359237m,
        ["pounds"] = 0.45359237m,
        ["oz"] = 0.028349523125m,
        ["ounce"] = 0.028349523125m,
        ["ounces"] = 0.028349523125m,
    };

    /// <summary>
    /// Kilograms per unit, keyed by the base measure's system keyword.
    /// </summary>
    private static readonly Dictionary<string, decimal> _kilogramsPerWeightKeyword = new(StringComparer.OrdinalIgnoreCase)
    {
        ["kg"] = 1m,
        ["kilogram"] = 1m,
        ["grams"] = 0.001m,
        ["gram"] = 0.001m,
        ["g"] = 0.001m,
        ["lb"] = 0.45359237m,
        ["pound"] = 0.45359237m,
        ["ounce"] = 0.028349523125m,
        ["oz"] = 0.028349523125m,
    };

    #endregion
}
