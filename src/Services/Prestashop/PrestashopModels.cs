/*
 * Holds a snapshot of a PrestaShop store: shop details, configuration values and lookup tables of
 * shops, languages, currencies, order states, carriers, groups, countries and states, each table
 * filled with one of the small Ps data classes below. VersionFamily and IsSupportedVersion parse
 * the Version text through TryParseVersion again on every read, so they always reflect the current
 * Version. The lookup helpers return null, 0 or false for unknown keys instead of throwing.
 * Configuration names and granted resources are matched case-insensitively.
 */
using System.Globalization;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;

public class ShopInfo
{
    public string ShopName { get; set; }
    public string StoreUrl { get; set; }
    public string Email { get; set; }
    public string Version { get; set; }

    public string VersionFamily
    {
        get
        {
            if (!TryParseVersion(Version, out var version))
                return string.Empty;

            return version.Major == 1
                ? $"1.{version.Minor}"
                : version.Major.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Text that cannot be parsed counts as supported. A two-part result such as 1.7 has no build
    /// number and so compares below 1.7.0 under Version ordering.
    /// </summary>
    public bool IsSupportedVersion => !TryParseVersion(Version, out var version) ||
                                      version >= PrestashopMigrationDefaults.MinimumPrestashopVersion;

    public bool ConfigurationReadable { get; set; }
    public bool MultishopEnabled { get; set; }
    public int DefaultLanguageId { get; set; }
    public int DefaultCurrencyId { get; set; }
    public string CurrencyCode { get; set; }
    public int DefaultCountryId { get; set; }
    public string TimeZoneId { get; set; }
    public string WeightUnit { get; set; }
    public string DimensionUnit { get; set; }
    public bool? FriendlyUrls { get; set; }
    public string ProductRoute { get; set; }
    public string CategoryRoute { get; set; }
    public string CmsRoute { get; set; }
    public string ManufacturerRoute { get; set; }
    public string SupplierRoute { get; set; }
    public int OutOfStockDefault { get; set; }
    public long HomeCategoryId { get; set; }
    public long RootCategoryId { get; set; }
    public long UnidentifiedGroupId { get; set; }
    public long GuestGroupId { get; set; }
    public long CustomerGroupId { get; set; }
    public string OrderCartRulesResource => "cart_rules";

    public static bool TryParseVersion(string text, out Version version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var parts = text.Trim().Split('.', StringSplitOptions.None)
            .Select(part => int.TryParse(new string(part.TakeWhile(char.IsDigit).ToArray()), NumberStyles.None,
                CultureInfo.InvariantCulture, out var value)
                ? value
                : -1)
            .ToList();
        if (parts.Count < 2 || parts.Take(2).Any(part => part < 0))
            return false;

        version = parts.Count >= 3 && parts[2] >= 0
            ? new Version(parts[0], parts[1], parts[2])
            : new Version(parts[0], parts[1]);
        return true;
    }

    /// <summary>
    /// An empty set means no restriction is known, and HasResource then reports every resource as
    /// available.
    /// </summary>
    public ISet<string> GrantedResources { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public IDictionary<string, string> Configurations { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public IList<PsShop> Shops { get; set; } = new List<PsShop>();
    public IList<PsLanguage> Languages { get; set; } = new List<PsLanguage>();
    public IDictionary<int, PsCurrency> Currencies { get; set; } = new Dictionary<int, PsCurrency>();
    /// <summary>
    /// Both flags stay true unless the loader sets them to false.
    /// </summary>
    public bool StockManagement { get; set; } = true;
    public bool TaxEnabled { get; set; } = true;
    public IDictionary<string, long> OrderStateIds { get; set; } = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    public IDictionary<long, PsOrderState> OrderStates { get; set; } = new Dictionary<long, PsOrderState>();
    public IDictionary<long, PsCarrier> Carriers { get; set; } = new Dictionary<long, PsCarrier>();
    public IDictionary<long, PsGroup> Groups { get; set; } = new Dictionary<long, PsGroup>();
    public IDictionary<long, PsCountry> Countries { get; set; } = new Dictionary<long, PsCountry>();
    public IDictionary<long, PsState> States { get; set; } = new Dictionary<long, PsState>();
    public IList<string> Warnings { get; set; } = new List<string>();

    /// <summary>
    /// Returns true for any resource while GrantedResources is empty. Otherwise it requires a
    /// case-insensitive match.
    /// </summary>
    public bool HasResource(string resource)
    {
        return !GrantedResources.Any() || GrantedResources.Contains(resource);
    }

    public string GetConfiguration(string name)
    {
        return Configurations.TryGetValue(name, out var value) ? value : null;
    }

    /// <summary>
    /// A missing entry, a blank value, non-integer text or an out-of-range number all return 0. A
    /// stored "0" therefore looks the same as an absent setting.
    /// </summary>
    public long GetConfigurationLong(string name)
    {
        return long.TryParse(GetConfiguration(name)?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;
    }

    /// <summary>
    /// Scans Languages in order and returns the first entry with that id, or null.
    /// </summary>
    public PsLanguage GetLanguage(int id)
    {
        return Languages.FirstOrDefault(language => language.Id == id);
    }

    /// <summary>
    /// Gets the order state with the given id, or null when it is unknown.
    /// </summary>
    public PsOrderState GetOrderState(long stateId)
    {
        return OrderStates.TryGetValue(stateId, out var state) ? state : null;
    }

    /// <summary>
    /// Ids of zero or below never match, so an unset state id cannot be mistaken for a configured
    /// one. The configuration name must also exist in OrderStateIds.
    /// </summary>
    public bool IsOrderState(long stateId, string configurationName)
    {
        return stateId > 0 && OrderStateIds.TryGetValue(configurationName, out var configuredId) && configuredId == stateId;
    }
}

public class PsShop
{
    public long Id { get; set; }
    public string Name { get; set; }
    public bool Active { get; set; }
    public string Url { get; set; }
}

public class PsLanguage
{
    public int Id { get; set; }
    public string IsoCode { get; set; }
    public string Locale { get; set; }
    public string Name { get; set; }
    public bool Active { get; set; }
}

public class PsCurrency
{
    public int Id { get; set; }
    public string IsoCode { get; set; }
    public decimal ConversionRate { get; set; }
}

public class PsOrderState
{
    public long Id { get; set; }
    public string Name { get; set; }
    public bool Paid { get; set; }
    public bool Shipped { get; set; }
    public bool Delivery { get; set; }
    public bool Logable { get; set; }
    public bool Invoice { get; set; }
    public string ModuleName { get; set; }
}

public class PsCarrier
{
    public long Id { get; set; }
    public long ReferenceId { get; set; }
    public string Name { get; set; }
    public string Delay { get; set; }
    public string TrackingUrl { get; set; }
}

public class PsGroup
{
    public long Id { get; set; }
    public string Name { get; set; }
    public IDictionary<int, string> Names { get; set; } = new Dictionary<int, string>();
    public decimal Reduction { get; set; }
    /// <summary>
    /// Defaults to true, so a group keeps showing prices unless the loaded data says otherwise.
    /// </summary>
    public bool ShowPrices { get; set; } = true;
    public int PriceDisplayMethod { get; set; }
}

public class PsCountry
{
    public long Id { get; set; }
    public string IsoCode { get; set; }
    public string Name { get; set; }
    public bool ContainsStates { get; set; }
}

public class PsState
{
    public long Id { get; set; }
    public long CountryId { get; set; }
    public string IsoCode { get; set; }
    public string Name { get; set; }
}
