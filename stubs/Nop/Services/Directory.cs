// Stand-in for nopCommerce (Nop.Services.Directory): countries, states, currencies and measures.
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

public interface ICountryService
{
    Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
}

public class CountryService : ICountryService
{
    private readonly IRepository<Country> _countryRepository;

    public CountryService(IRepository<Country> countryRepository)
    {
        _countryRepository = countryRepository;
    }

    public async Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode)
    {
        if (string.IsNullOrEmpty(twoLetterIsoCode))
            return null;
        var code = twoLetterIsoCode.ToUpperInvariant();
        // This stub matches the code case-insensitively; nopCommerce compares the stored code with
        // the argument as given.
        return await _countryRepository.Table.FirstOrDefaultAsync(c => c.TwoLetterIsoCode.ToUpper() == code);
    }
}

public interface IStateProvinceService
{
    Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false);
}

public class StateProvinceService : IStateProvinceService
{
    private readonly IRepository<StateProvince> _stateProvinceRepository;

    public StateProvinceService(IRepository<StateProvince> stateProvinceRepository)
    {
        _stateProvinceRepository = stateProvinceRepository;
    }

    /// <summary>
    /// languageId is ignored in this stub; nopCommerce uses a nonzero languageId to sort by display
    /// order and then by the name localized in that language.
    /// </summary>
    public async Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false) =>
        await _stateProvinceRepository.Table
            .Where(s => s.CountryId == countryId && (showHidden || s.Published))
            .OrderBy(s => s.DisplayOrder).ThenBy(s => s.Name).ToListAsync();
}

public interface ICurrencyService
{
    Task<Currency> GetCurrencyByIdAsync(int currencyId);
    Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
    Task InsertCurrencyAsync(Currency currency);
}

public class CurrencyService : ICurrencyService
{
    private readonly IRepository<Currency> _currencyRepository;

    public CurrencyService(IRepository<Currency> currencyRepository)
    {
        _currencyRepository = currencyRepository;
    }

    public Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencyRepository.GetByIdAsync(currencyId);

    public async Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
    {
        if (string.IsNullOrEmpty(currencyCode))
            return null;
        var code = currencyCode.ToUpperInvariant();
        return await _currencyRepository.Table.Where(c => c.CurrencyCode.ToUpper() == code).OrderBy(c => c.Id).FirstOrDefaultAsync();
    }

    public Task InsertCurrencyAsync(Currency currency) => _currencyRepository.InsertAsync(currency);
}

public interface IMeasureService
{
    Task<MeasureDimension> GetMeasureDimensionByIdAsync(int measureDimensionId);
    Task<MeasureDimension> GetMeasureDimensionBySystemKeywordAsync(string systemKeyword);
    Task<MeasureWeight> GetMeasureWeightByIdAsync(int measureWeightId);
    Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword);
}

public class MeasureService : IMeasureService
{
    private readonly IRepository<MeasureDimension> _measureDimensionRepository;
    private readonly IRepository<MeasureWeight> _measureWeightRepository;

    public MeasureService(IRepository<MeasureDimension> measureDimensionRepository, IRepository<MeasureWeight> measureWeightRepository)
    {
        _measureDimensionRepository = measureDimensionRepository;
        _measureWeightRepository = measureWeightRepository;
    }

    public Task<MeasureDimension> GetMeasureDimensionByIdAsync(int measureDimensionId) => _measureDimensionRepository.GetByIdAsync(measureDimensionId);

    public async Task<MeasureDimension> GetMeasureDimensionBySystemKeywordAsync(string systemKeyword)
    {
        if (string.IsNullOrEmpty(systemKeyword))
            return null;
        var keyword = systemKeyword.ToLowerInvariant();
        return await _measureDimensionRepository.Table.FirstOrDefaultAsync(m => m.SystemKeyword.ToLower() == keyword);
    }

    public Task<MeasureWeight> GetMeasureWeightByIdAsync(int measureWeightId) => _measureWeightRepository.GetByIdAsync(measureWeightId);

    public async Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword)
    {
        if (string.IsNullOrEmpty(systemKeyword))
            return null;
        var keyword = systemKeyword.ToLowerInvariant();
        return await _measureWeightRepository.Table.FirstOrDefaultAsync(m => m.SystemKeyword.ToLower() == keyword);
    }
}
