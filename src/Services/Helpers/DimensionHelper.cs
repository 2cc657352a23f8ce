using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nop.Core.Domain.Directory;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;

public class DimensionHelper
{
    protected readonly IMeasureService _measureService;
    protected readonly MeasureSettings _measureSettings;

    private decimal? _metersPerBaseUnit;
    private bool _resolved;

    /// <summary>
    /// Map a PrestaShop measurement unit symbol to its metric length expressed in meters.
    /// </summary>        
    private static readonly Dictionary<string, decimal> MetersPerLengthUnit = new(StringComparer.OrdinalIgnoreCase)
    {
        ["m"] = 1m,
        ["meter"] = 1m,
        ["metre"] = 1m,
        ["meters"] = 1m,
        ["metres"] = 1m,
        ["cm"] = 0.01m,
        ["mm"] = 0.001m,
        ["in"] = 0.0254m,
        ["inch"] = 0.0254m,
        ["inches"] = 0.0254m,
        ["\""] = 0.0254m,
        ["ft"] = 0.3048m,
        ["foot"] = 0.3048m,
        ["feet"] = 0.3048m
    };

    /// <summary>
    /// Map the nopCommerce system keyword of every known dimension to its metric length expressed in meters.
    /// </summary>        
    private static readonly Dictionary<string, decimal> MetersPerDimensionKeyword = new(StringComparer.OrdinalIgnoreCase)
    {
        ["metre"] = 1m,
        ["Meter"] = 1m,
        ["Centimetre"] = 0.01m,
        ["centimeter"] = 0.01m,
        ["Millimetre"] = 0.001m,
        ["millimeter"] = 0.001m,
        ["inches"] = 0.0254m,
        ["Inch"] = 0.0254m,
        ["feet"] = 0.3048m,
        ["Foot"] = 0.3048m
    };

    public DimensionHelper(IMeasureService measureService, MeasureSettings measureSettings)
    {
        _measureService = measureService;
        _measureSettings = measureSettings;
    }

    /// <summary>
    /// Resolve how many meters one unit of the store base dimension is worth (cached per import run).
    /// </summary>        
    protected async Task<decimal?> GetMetersPerBaseUnitAsync()
    {
        if (_resolved)
            return _metersPerBaseUnit;

        _resolved = true;

        var baseDimension = await _measureService.GetMeasureDimensionByIdAsync(_measureSettings.BaseDimensionId);
        if (baseDimension != null && !string.IsNullOrEmpty(baseDimension.SystemKeyword)
            && MetersPerDimensionKeyword.TryGetValue(baseDimension.SystemKeyword, out var metersPerKeyword))
        {
            _metersPerBaseUnit = metersPerKeyword;
            return metersPerKeyword;
        }

        //the store base dimension is customized - fall back to the ratio of a known dimension
        var defaultDimension = await _measureService.GetMeasureDimensionBySystemKeywordAsync("meters");
        if (defaultDimension != null && defaultDimension.Ratio > 0)
            _metersPerBaseUnit = defaultDimension.Ratio;

        return _metersPerBaseUnit;
    }

    /// <summary>
    /// Convert a length magnitude expressed in the given metric unit to the store base dimension.
    /// </summary>        
    public virtual async Task<(decimal Value, bool ConvertedFromMapping)> ToBaseDimensionAsync(decimal value, string unit)
    {
        if (value == 0)
            return (0, true);

        if (string.IsNullOrWhiteSpace(unit) || !MetersPerLengthUnit.TryGetValue(unit.Trim().TrimEnd('.'), out var metersPerUnit))
            return (MoneyHelper.Round(value), false);

        var metersPerBase = await GetMetersPerBaseUnitAsync();
        if (!metersPerBase.HasValue || metersPerBase.Value <= 0)
            return (MoneyHelper.Round(value), false);

        return (MoneyHelper.Round(value * metersPerUnit / metersPerBase.Value), true);
    }
}
