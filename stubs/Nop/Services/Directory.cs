// Stand-in for nopCommerce (Nop.Services.Directory).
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
        return await _countryRepository.Table.FirstOrDefaultAsync(c => c.TwoLetterIsoCode.ToUpper() == code);
    }
}
