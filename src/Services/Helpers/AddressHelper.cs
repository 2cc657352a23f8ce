/*
 * Maps PrestaShop address data onto nopCommerce countries, states and Address objects, and
 * compares addresses field by field. Country and state lookups go through two per-instance caches,
 * so one helper instance serves many addresses with few service calls. BuildAsync reads the
 * PrestaShop country id, turns it into an ISO code through the shop's Countries map, then resolves
 * the state only once a country is known. The id-based methods look up the PrestaShop record in
 * ShopInfo first and then delegate to the code-based lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;

public class AddressHelper
{
    protected readonly ICountryService _countryService;
    protected readonly IStateProvinceService _stateProvinceService;

    /// <summary>
    /// Keyed by trimmed ISO code, case-insensitive, so "fr" and " FR " share one entry.
    /// </summary>
    private readonly Dictionary<string, Country> _countryCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds every state of a country under the nopCommerce country id, loaded once and then
    /// filtered in memory.
    /// </summary>
    private readonly Dictionary<int, IList<StateProvince>> _stateCache = new();

    public AddressHelper(ICountryService countryService, IStateProvinceService stateProvinceService)
    {
        _countryService = countryService;
        _stateProvinceService = stateProvinceService;
    }

    /// <summary>
    /// Resolve a nopCommerce country by ISO code (cached).
    /// </summary>
    public virtual async Task<Country> GetCountryAsync(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;

        code = code.Trim();
        if (_countryCache.TryGetValue(code, out var cached))
            return cached;

        var country = await _countryService.GetCountryByTwoLetterIsoCodeAsync(code);
        // A null result is cached too, so a code missing from the store is not queried again.
        _countryCache[code] = country;

        return country;
    }

    /// <summary>
    /// Resolve the nopCommerce country for a PrestaShop source country id.
    /// </summary>        
    public virtual async Task<Country> GetCountryByPsIdAsync(ShopInfo shop, long psCountryId)
    {
        // An id of zero or below, or one not in the shop's Countries map, yields null without
        // touching the country service.
        if (shop == null || psCountryId <= 0 || !shop.Countries.TryGetValue(psCountryId, out var psCountry))
            return null;

        return await GetCountryAsync(psCountry.IsoCode);
    }

    /// <summary>
    /// Try to resolve a nopCommerce state/province for a country, matching the PrestaShop state by abbreviation and then name.
    /// </summary>        
    public virtual async Task<StateProvince> GetStateAsync(int countryId, string code, string name)
    {
        // A zero country id, or no usable code and no name, gives null before any state loading.
        if (countryId == 0 || (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(name)))
            return null;

        if (!_stateCache.TryGetValue(countryId, out var states))
        {
            states = await _stateProvinceService.GetStateProvincesByCountryIdAsync(countryId, 0, true);
            _stateCache[countryId] = states;
        }

        var abbreviation = code?.Trim();
        // Takes the part after the last hyphen, e.g. "US-CA" becomes "CA" and "A-B-C" becomes "C";
        // a code without a hyphen is used as is.
        var shortAbbreviation = !string.IsNullOrEmpty(abbreviation) && abbreviation.Contains('-')
            ? abbreviation[(abbreviation.LastIndexOf('-') + 1)..]
            : abbreviation;

        // Tries three matches in order, each case-insensitive: the full abbreviation, then the
        // shortened one, then the trimmed name; the first hit wins.
        return states.FirstOrDefault(state => !string.IsNullOrEmpty(abbreviation)
                && string.Equals(state.Abbreviation, abbreviation, StringComparison.OrdinalIgnoreCase))
            ?? states.FirstOrDefault(state => !string.IsNullOrEmpty(shortAbbreviation)
                && string.Equals(state.Abbreviation, shortAbbreviation, StringComparison.OrdinalIgnoreCase))
            ?? states.FirstOrDefault(state => !string.IsNullOrWhiteSpace(name)
                && string.Equals(state.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Resolve the nopCommerce state for a PrestaShop source state id.
    /// </summary>        
    public virtual async Task<StateProvince> GetStateByPsIdAsync(ShopInfo shop, int countryId, long psStateId)
    {
        if (shop == null || countryId == 0 || psStateId <= 0 || !shop.States.TryGetValue(psStateId, out var psState))
            return null;

        return await GetStateAsync(countryId, psState.IsoCode, psState.Name);
    }

    /// <summary>
    /// Build a nopCommerce address value object (NOT persisted) from a PrestaShop address object.
    /// </summary>        
    public virtual async Task<Address> BuildAsync(System.Text.Json.JsonElement address, ShopInfo shop, string email,
        string fallbackName, Func<string, string, Task> warn)
    {
        var psCountryId = PrestashopJson.Long(address, "id_country") ?? 0;
        // The code stays null when the shop is null or the id is unknown, which makes
        // GetCountryAsync return null.
        var countryCode = shop != null && shop.Countries.TryGetValue(psCountryId, out var psCountry) ? psCountry.IsoCode : null;
        var country = await GetCountryAsync(countryCode);

        // Warns only when no country was found: one message for a code the store lacks, another
        // for an id above zero that has no code, and none for a missing id.
        if (country == null && warn != null)
        {
            if (!string.IsNullOrEmpty(countryCode))
                await warn("Country not found in target store: " + countryCode,
                    $"A PrestaShop address references the country {countryCode}, which is not installed in the target nopCommerce store. It was imported without a country.");
            else if (psCountryId > 0)
                await warn($"Unknown PrestaShop country id {psCountryId}",
                    $"A PrestaShop address references the country id {psCountryId}, which could not be resolved. It was imported without a country.");
        }

        // States are matched within the resolved country's id, so with no country the state is
        // left empty.
        var state = country == null
            ? null
            : await GetStateByPsIdAsync(shop, country.Id, PrestashopJson.Long(address, "id_state") ?? 0);

        var first = PrestashopJson.Str(address, "firstname");
        var last = PrestashopJson.Str(address, "lastname");

        // The fallback name is split only when both parts are blank; if either part is present,
        // both are kept as read.
        if (string.IsNullOrWhiteSpace(first) && string.IsNullOrWhiteSpace(last))
            (first, last) = NameHelper.Split(fallbackName);

        // The names are capped at 1000 characters, and CreatedOnUtc holds the time of building.
        return new Address
        {
            FirstName = CommonHelper.EnsureMaximumLength(NameHelper.OrDash(first), 1000),
            LastName = CommonHelper.EnsureMaximumLength(NameHelper.OrDash(last), 1000),
            Email = email,
            Company = PrestashopJson.Str(address, "company"),
            CountryId = country?.Id,
            StateProvinceId = state?.Id,
            County = null,
            City = PrestashopJson.Str(address, "city"),
            Address1 = PrestashopJson.Str(address, "address1"),
            Address2 = PrestashopJson.Str(address, "address2"),
            ZipPostalCode = PrestashopJson.Str(address, "postcode"),
            PhoneNumber = NameHelper.FirstNotEmpty(PrestashopJson.Str(address, "phone"), PrestashopJson.Str(address, "phone_mobile")),
            FaxNumber = null,
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// True when two addresses describe the same physical address (names, company, lines, city, zip, phone and geography match).
    /// </summary>        
    public static bool AddressesEqual(Address first, Address second)
    {
        // Null, empty and whitespace-only values count as equal, and text is compared trimmed and
        // case-insensitively.
        bool same(string a, string b) => string.Equals(a?.Trim() ?? string.Empty, b?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase);

        // Returns false when either address is null, even when both are null.
        if (first == null || second == null)
            return false;

        // Email, county, fax and creation time are not compared, so addresses that differ only
        // there are reported equal.
        return same(first.FirstName, second.FirstName)
            && same(first.LastName, second.LastName)
            && same(first.Company, second.Company)
            && same(first.Address1, second.Address1)
            && same(first.Address2, second.Address2)
            && same(first.City, second.City)
            && same(first.ZipPostalCode, second.ZipPostalCode)
            && same(first.PhoneNumber, second.PhoneNumber)
            && first.CountryId == second.CountryId
            && first.StateProvinceId == second.StateProvinceId;
    }
}
