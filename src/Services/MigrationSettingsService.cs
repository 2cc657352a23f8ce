/*
 * Builds what the admin area needs to set up a PrestaShop migration: store-scoped settings, URL
 * and language normalization, the webservice filter sets shared by counts and imports, option
 * export and import as JSON, and a staged connection report. CheckConnectionAsync is the main
 * path. It validates the source mode and credentials, reads shop information through
 * IPrestashopSource, copies it into a ConnectionInfoModel, adds warnings about languages, currency
 * and settings, and finally counts each resource through CountAsync. GetCachedConnectionAsync
 * stores that report per store id, and ClearConnectionCacheAsync drops every cached report by
 * prefix. The filter builders and JSON helpers are static and hold no state.
 */
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Stores;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;

/// <summary>
/// Coordinates settings, PrestaShop connectivity probes, filter building and shop-scoped settings in the admin area.
/// </summary>
public class MigrationSettingsService
{
    #region Fields

    protected readonly CurrencySettings _currencySettings;
    protected readonly ICurrencyService _currencyService;
    protected readonly ILanguageService _languageService;
    protected readonly ILocalizationService _localizationService;
    /// <summary>
    /// The PrestaShop data source used for both the shop-information probe and every resource
    /// count.
    /// </summary>
    protected readonly IPrestashopSource _source;
    protected readonly ISettingService _settingService;
    /// <summary>
    /// Holds the connection reports keyed by store id.
    /// </summary>
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly IStoreService _storeService;

    #endregion

    #region Ctor

    public MigrationSettingsService(CurrencySettings currencySettings,
        ICurrencyService currencyService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        IPrestashopSource source,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IStoreService storeService)
    {
        _currencySettings = currencySettings;
        _currencyService = currencyService;
        _languageService = languageService;
        _localizationService = localizationService;
        _source = source;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeService = storeService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Returns a localized name of a migration step.
    /// </summary>
    protected async Task<string> GetStepNameAsync(MigrationStepType stepType)
    {
        // The step enum is turned into display text through the localization service, so the name
        // follows the admin's current language.
        return await _localizationService.GetLocalizedEnumAsync(stepType);
    }

    /// <summary>
    /// Counts PrestaShop resources respecting granted rights.
    /// </summary>
    protected async Task<ConnectionCountModel> CountAsync(PrestashopMigrationSettings settings,
        ShopInfo shop,
        string resource,
        IDictionary<string, string> filters,
        MigrationStepType? stepType,
        string name,
        CancellationToken cancellationToken)
    {
        // A missing step gives StepTypeId 0. The name is taken from the explicit name first, then
        // the localized step name, and last the raw resource name; for example, the combinations
        // row passes a name and no step.
        var model = new ConnectionCountModel
        {
            StepTypeId = (int?)stepType ?? 0,
            Name = name ?? (stepType.HasValue ? await GetStepNameAsync(stepType.Value) : resource)
        };

        // A null shop skips the rights check and always queries the source. A shop that reports
        // the resource as not granted gets a localized error row without any remote call.
        if (shop is not null && !shop.HasResource(resource))
        {
            // The localized text takes the resource name as its {0} argument.
            model.Error = string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Source.ResourceNotGranted"), resource);
            return model;
        }

        (model.Count, model.Error) = await _source.CountAsync(settings, resource, filters, cancellationToken);
        // Count and error come from the source as one tuple, so either can be set on the returned
        // row.
        return model;
    }

    #endregion

    #region Settings

    /// <summary>
    /// Gets the pattern of a normalized store URL: an http(s) base URL, with a port of digits only,
    /// ending with a slash.
    /// </summary>
    public static string StoreUrlRegex => @"^https?://[^\s/?#:]+(:\d+)?/([^\s?#]*/)?$";

    /// <summary>
    /// Gets the pattern of a PrestaShop webservice key: 32 letters or digits.
    /// </summary>
    public static string WebserviceKeyRegex => "^[A-Za-z0-9]{32}$";

    /// <summary>
    /// Loads migration settings for a store scope.
    /// </summary>
    public virtual async Task<PrestashopMigrationSettings> LoadAsync(int storeId)
    {
        // Settings are loaded for the given store scope through nopCommerce's setting service.
        return await _settingService.LoadSettingAsync<PrestashopMigrationSettings>(storeId);
    }

    /// <summary>
    /// Resolves the target store id: the requested store or the first available one.
    /// </summary>
    public virtual async Task<int> GetTargetStoreIdAsync(int storeScope)
    {
        // A positive scope is returned as is, without checking that the store exists.
        if (storeScope > 0)
            return storeScope;

        // For scope 0 the store with the lowest DisplayOrder is picked, with ties broken by lowest
        // Id. Zero is returned when there are no stores.
        return (await _storeService.GetAllStoresAsync()).OrderBy(store => store.DisplayOrder).ThenBy(store => store.Id).FirstOrDefault()?.Id ?? 0;
    }

    /// <summary>
    /// Gets a value indicating whether the store connection settings are filled in.
    /// </summary>
    public static bool HasCredentials(PrestashopMigrationSettings settings)
    {
        // Only checks that the normalized URL is non-empty and the key is non-blank; the key is
        // not matched against WebserviceKeyRegex here.
        return settings is not null && !string.IsNullOrEmpty(NormalizeStoreUrl(settings.StoreUrl)) && !string.IsNullOrWhiteSpace(settings.WebserviceKey);
    }

    /// <summary>
    /// Normalizes a PrestaShop store URL to a base URL ending with a slash.
    /// </summary>
    public static string NormalizeStoreUrl(string url)
    {
        // Blank or null input yields an empty string, which HasCredentials and
        // CheckConnectionAsync treat as a missing URL.
        if (string.IsNullOrWhiteSpace(url))
            return string.Empty;

        var normalized = url.Trim();

        if (!normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            normalized = "https://" + normalized.TrimStart('/');

        // Everything from the first ? or # onward is dropped, so query strings and fragments never
        // reach the suffix checks.
        var queryIndex = normalized.IndexOfAny(['?', '#']);
        if (queryIndex >= 0)
            normalized = normalized[..queryIndex];

        foreach (var duplicated in new[] { "webservice", "api", "index.php" })
        {
            normalized = normalized.TrimEnd('/');
            if (normalized.EndsWith('/' + duplicated, StringComparison.OrdinalIgnoreCase))
                normalized = normalized[..^duplicated.Length];
        }

        // Exactly one trailing slash is guaranteed, however many were left before.
        return normalized.TrimEnd('/') + '/';
    }

    /// <summary>
    /// Finds a Nop language matching a PrestaShop language pair (locale or ISO code).
    /// </summary>
    public static Language MatchLanguage(PsLanguage language, IList<Language> languages)
    {
        // Null input on either side means no match.
        if (language is null || languages is null)
            return null;

        // PrestaShop locales may use an underscore; converting "fr_FR" to "fr-FR" lets it compare
        // with nopCommerce culture names.
        var locale = language.Locale?.Replace('_', '-');
        var iso = language.IsoCode?.Trim();

        // There are three passes in priority order: exact culture such as "fr-FR", then the SEO
        // code equal to the ISO code "fr", then any culture beginning with "fr-". The first
        // language in list order wins within a pass, and null is returned when all three fail.
        return languages.FirstOrDefault(item => !string.IsNullOrEmpty(locale) && string.Equals(item.LanguageCulture, locale, StringComparison.OrdinalIgnoreCase))
            ?? languages.FirstOrDefault(item => !string.IsNullOrEmpty(iso) && string.Equals(item.UniqueSeoCode, iso, StringComparison.OrdinalIgnoreCase))
            ?? languages.FirstOrDefault(item => !string.IsNullOrEmpty(iso) && item.LanguageCulture?.StartsWith(iso + '-', StringComparison.OrdinalIgnoreCase) == true);
    }

    #endregion

    #region Filters

    /// <summary>
    /// Builds the product filter set used both by counts and the import pass.
    /// </summary>
    public static IDictionary<string, string> BuildProductsFilters(PrestashopMigrationSettings settings)
    {
        // An empty dictionary means the query has no filter.
        var filters = new Dictionary<string, string>();

        // When inactive products are excluded, only rows with active = 1 are requested.
        if (!settings.ImportInactiveProducts)
            filters["filter[active]"] = PrestashopResources.Literal("1");

        return filters;
    }

    /// <summary>
    /// Builds the customer filter set used both by counts and the import pass.
    /// </summary>
    public static IDictionary<string, string> BuildCustomersFilters(PrestashopMigrationSettings settings)
    {
        var filters = new Dictionary<string, string>();

        // A ShopId of 0 means no shop filter, so customers of every shop are included.
        if (settings.ShopId > 0)
            filters["filter[id_shop]"] = PrestashopResources.Literal(settings.ShopId.ToString());

        // The deleted and active conditions are independent, so both can apply at once.
        if (!settings.ImportDeletedCustomers)
            filters["filter[deleted]"] = PrestashopResources.Literal("0");

        if (!settings.ImportInactiveCustomers)
            filters["filter[active]"] = PrestashopResources.Literal("1");

        return filters;
    }

    /// <summary>
    /// Builds the order filter set used both by counts and the import pass.
    /// </summary>
    public static IDictionary<string, string> BuildOrdersFilters(PrestashopMigrationSettings settings, TimeZoneInfo timeZone)
    {
        var filters = new Dictionary<string, string>();

        if (settings.ShopId > 0)
            filters["filter[id_shop]"] = PrestashopResources.Literal(settings.ShopId.ToString());

        // A date filter is added only if at least one bound is set. A missing bound becomes a
        // fixed early or late date so the interval is always closed; for example, only a start
        // date gives the range from that start up to 2100-01-01 00:00:00.
        if (settings.OrdersFromDateUtc.HasValue || settings.OrdersToDateUtc.HasValue)
        {
            // Bounds are converted from UTC into the shop's time zone text form, because
            // PrestaShop stores date_add in shop-local time.
            var from = settings.OrdersFromDateUtc.HasValue ? PsDateHelper.ToPrestashop(settings.OrdersFromDateUtc.Value, timeZone) : "1970-01-01 00:00:00";
            var to = settings.OrdersToDateUtc.HasValue ? PsDateHelper.ToPrestashop(settings.OrdersToDateUtc.Value, timeZone) : "2100-01-01 00:00:00";

            filters["filter[date_add]"] = PrestashopResources.IntervalFilter(from, to);
        }

        // Excluding unpaid orders keeps only orders with valid = 1.
        if (!settings.ImportUnpaidOrders)
            filters["filter[valid]"] = PrestashopResources.Literal("1");

        return filters;
    }

    /// <summary>
    /// Builds the cart-rule filter set used both by counts and the import pass.
    /// </summary>
    public static IDictionary<string, string> BuildCartRulesFilters(PrestashopMigrationSettings settings)
    {
        var filters = new Dictionary<string, string>();

        // An id_customer of 0 selects cart rules that are not tied to one customer.
        if (!settings.ImportCustomerSpecificCartRules)
            filters["filter[id_customer]"] = PrestashopResources.Literal("0");

        return filters;
    }

    #endregion

    #region Settings JSON

    /// <summary>
    /// Serializes the migration options without secrets.
    /// </summary>
    public static string ToOptionsJson(PrestashopMigrationSettings settings)
    {
        // The serialize-then-deserialize round trip builds a separate copy, so blanking secrets
        // below never changes the caller's settings object.
        var options = JsonConvert.DeserializeObject<PrestashopMigrationSettings>(JsonConvert.SerializeObject(settings));
        options.WebserviceKey = string.Empty;
        options.ExportModuleKey = string.Empty;
        // A set password is exported as asterisks, so the JSON shows that a password exists
        // without giving its value.
        options.FixedPassword = string.IsNullOrEmpty(settings.FixedPassword) ? string.Empty : "********";

        return JsonConvert.SerializeObject(options, Formatting.Indented);
    }

    /// <summary>
    /// Applies a settings JSON to the current settings, preserving connection credentials and store context.
    /// </summary>
    public static PrestashopMigrationSettings FromOptionsJson(string optionsJson, PrestashopMigrationSettings currentSettings)
    {
        // Null, blank or malformed JSON, and the JSON literal null, all leave options null and
        // return the current settings instance unchanged.
        PrestashopMigrationSettings options = null;

        if (!string.IsNullOrWhiteSpace(optionsJson))
        {
            try
            {
                options = JsonConvert.DeserializeObject<PrestashopMigrationSettings>(optionsJson);
            }
            catch (JsonException)
            {
                // treated below
            }
        }

        // From here the imported object replaces the current one. Properties absent from the JSON
        // keep the class defaults, not the current values.
        if (options is null)
            return currentSettings;

        // Connection, shop and credential fields are always copied from the current settings. This
        // stops an exported file, with its blank keys and masked password, from overwriting live
        // credentials or switching the target shop.
        options.StoreUrl = currentSettings.StoreUrl;
        options.WebserviceKey = currentSettings.WebserviceKey;
        options.ExportModuleKey = currentSettings.ExportModuleKey;
        options.UseKeyInQueryString = currentSettings.UseKeyInQueryString;
        options.ShopId = currentSettings.ShopId;
        options.AdminFolderName = currentSettings.AdminFolderName;
        options.FixedPassword = currentSettings.FixedPassword;
        options.showDebugInfo = currentSettings.showDebugInfo;

        return options;
    }

    #endregion

    #region PrestaShop

    /// <summary>
    /// Returns the error explaining why the selected source mode is not implemented, or null when supported.
    /// </summary>
    public static string CheckSourceMode(PrestashopMigrationSettings settings)
    {
        // The return value is a localization resource key, not display text. Only the Webservice
        // mode returns null.
        return settings.SourceMode == PrestashopSourceMode.Webservice ? null : "MelveVo.Plugin.Misc.PrestashopMigrationToolkit.DataSource.NotSupported";
    }

    /// <summary>
    /// Gets shop information from the selected PrestaShop source.
    /// </summary>
    public virtual async Task<ShopInfo> GetShopInfoAsync(PrestashopMigrationSettings settings, CancellationToken cancellationToken)
    {
        // Unlike CheckConnectionAsync, this path throws instead of reporting. The exception
        // message is the resource key.
        var sourceModeError = CheckSourceMode(settings);
        if (!string.IsNullOrEmpty(sourceModeError))
            throw new NotSupportedException(sourceModeError);

        return await _source.GetShopInfoAsync(settings, cancellationToken);
    }

    /// <summary>
    /// Counts all migratable PrestaShop resources.
    /// </summary>
    public virtual async Task<IList<ConnectionCountModel>> GetCountsAsync(PrestashopMigrationSettings settings, ShopInfo shop, CancellationToken cancellationToken)
    {
        // Tax rule groups are always counted as active only, whatever the import options say.
        var activeFilter = new Dictionary<string, string> { ["filter[active]"] = PrestashopResources.Literal("1") };
        // The configured time zone id wins. The id reported by the shop is tried when the
        // configured one does not resolve or is absent.
        var timeZone = PsDateHelper.FindTimeZone(settings.ShopTimeZoneId) ?? PsDateHelper.FindTimeZone(shop?.TimeZoneId);

        // The counts run one after another in this order, which also sets the row order in the
        // report. The product, customer, cart-rule and order rows reuse the import filter
        // builders, so the counts match what an import would read.
        return new List<ConnectionCountModel>
        {
            await CountAsync(settings, shop, "tax_rule_groups", activeFilter, MigrationStepType.TaxRuleGroups, null, cancellationToken),
            await CountAsync(settings, shop, "manufacturers", null, MigrationStepType.Manufacturers, null, cancellationToken),
            await CountAsync(settings, shop, "suppliers", null, MigrationStepType.Suppliers, null, cancellationToken),
            await CountAsync(settings, shop, "categories", null, MigrationStepType.Categories, null, cancellationToken),
            await CountAsync(settings, shop, "product_features", null, MigrationStepType.Features, null, cancellationToken),
            await CountAsync(settings, shop, "product_options", null, MigrationStepType.Attributes, null, cancellationToken),
            await CountAsync(settings, shop, "products", BuildProductsFilters(settings), MigrationStepType.Products, null, cancellationToken),
            await CountAsync(settings, shop, "combinations", null, null, await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Count.ResourceName.ProductAttributeCombinations"), cancellationToken),
            await CountAsync(settings, shop, "stock_availables", null, MigrationStepType.Stock, null, cancellationToken),
            await CountAsync(settings, shop, "groups", null, MigrationStepType.CustomerGroups, null, cancellationToken),
            await CountAsync(settings, shop, "customers", BuildCustomersFilters(settings), MigrationStepType.Customers, null, cancellationToken),
            await CountAsync(settings, shop, "cart_rules", BuildCartRulesFilters(settings), MigrationStepType.CartRules, null, cancellationToken),
            await CountAsync(settings, shop, "orders", BuildOrdersFilters(settings, timeZone), MigrationStepType.Orders, null, cancellationToken),
            await CountAsync(settings, shop, "cms", null, MigrationStepType.CmsPages, null, cancellationToken)
        };
    }

    /// <summary>
    /// Checks connectivity and builds the full connection report.
    /// </summary>
    public virtual async Task<ConnectionInfoModel> CheckConnectionAsync(PrestashopMigrationSettings settings, int storeId, CancellationToken cancellationToken)
    {
        // The header fields are filled before any check, so even a failed report shows the URL,
        // shop id, source and authentication mode that were used.
        var result = new ConnectionInfoModel
        {
            CheckedOnUtc = DateTime.UtcNow,
            StoreUrl = NormalizeStoreUrl(settings.StoreUrl),
            SelectedShopId = settings.ShopId,
            Source = await _localizationService.GetLocalizedEnumAsync(settings.SourceMode),
            AuthMode = await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Connection." + (settings.UseKeyInQueryString ? "AuthMode.Query" : "AuthMode.Header"))
        };

        // The stages are source mode, credentials, shop probe, then version. Each failure returns
        // early with Success left false.
        result.Error = CheckSourceMode(settings);
        if (!string.IsNullOrEmpty(result.Error))
            return result;

        if (!HasCredentials(settings))
        {
            // MissingUrl is used when the normalized URL is empty; otherwise the missing part must
            // be the key.
            result.Error = await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Connection." + (string.IsNullOrEmpty(result.StoreUrl) ? "MissingUrl" : "MissingKey"));
            return result;
        }

        ShopInfo shop;

        try
        {
            shop = await _source.GetShopInfoAsync(settings, cancellationToken);
        }
        catch (PrestashopApiException exception)
        {
            result.Error = exception.Message;
            return result;
        }

        // Shop details are copied before the version check, so an unsupported-version report still
        // shows what was found.
        result.ShopName = shop.ShopName;
        result.Email = shop.Email;
        result.Version = shop.Version;
        result.VersionFamily = shop.VersionFamily;
        result.VersionSupported = shop.IsSupportedVersion;
        result.MultishopEnabled = shop.MultishopEnabled;
        result.Shops = shop.Shops.Select(item => new ConnectionShopModel { Id = item.Id, Name = item.Name, Url = item.Url }).ToList();
        result.WeightUnit = shop.WeightUnit;
        result.DimensionUnit = shop.DimensionUnit;
        // A configured time zone id overrides the shop's own, trimmed of surrounding spaces.
        result.TimeZoneId = string.IsNullOrWhiteSpace(settings.ShopTimeZoneId) ? shop.TimeZoneId : settings.ShopTimeZoneId.Trim();
        result.FriendlyUrls = shop.FriendlyUrls;
        // The product route and out-of-stock fields hold resource keys when they use their
        // defaults. The out-of-stock field is null when the configuration can't be read, "allowed"
        // for the value 1, and "blocked" for any other value.
        result.ProductRoute = string.IsNullOrWhiteSpace(shop.ProductRoute) ? "MelveVo.Plugin.Misc.PrestashopMigrationToolkit.ProductRouteDefault" : shop.ProductRoute;
        result.OutOfStockDefault = shop.ConfigurationReadable ? (shop.OutOfStockDefault == 1 ? "MelveVo.Plugin.Misc.PrestashopMigrationToolkit.OutOfStock.Allowed" : "MelveVo.Plugin.Misc.PrestashopMigrationToolkit.OutOfStock.Blocked") : null;
        result.ConfigurationReadable = shop.ConfigurationReadable;
        result.GrantedResources = shop.GrantedResources.OrderBy(resource => resource).ToList();
        // Required and recommended resources are checked against the shop's granted list, listed
        // in the defaults' order.
        result.MissingRequiredResources = PrestashopMigrationDefaults.RequiredResources.Where(resource => !shop.HasResource(resource)).ToList();
        result.MissingRecommendedResources = PrestashopMigrationDefaults.RecommendedResources.Where(resource => !shop.HasResource(resource)).ToList();

        foreach (var warning in shop.Warnings)
            result.Warnings.Add(warning);

        if (!shop.IsSupportedVersion)
        {
            // An unsupported version ends the report before languages, currency and counts are
            // filled in.
            result.Error = "This PrestaShop version (" + shop.Version + ") is not supported. Supported versions are 1.5, 1.6 and 1.7.";
            return result;
        }

        // Success is set before the remaining checks. Everything after this adds warnings only and
        // never clears it.
        result.Success = true;

        if (string.IsNullOrEmpty(shop.Version))
            result.Warnings.Add(await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Version.UnknownWarning"));

        // Hidden languages are included, so a disabled nopCommerce language still counts as a
        // match.
        var languages = await _languageService.GetAllLanguagesAsync(showHidden: true);

        foreach (var psLanguage in shop.Languages)
        {
            var nopLanguage = MatchLanguage(psLanguage, languages);
            result.Languages.Add(new ConnectionLanguageModel
            {
                Id = psLanguage.Id,
                IsoCode = psLanguage.IsoCode,
                Locale = psLanguage.Locale,
                Name = psLanguage.Name,
                NopLanguageName = nopLanguage?.Name,
                IsDefault = psLanguage.Id == shop.DefaultLanguageId
            });

            // Only active PrestaShop languages without a match produce a warning; inactive ones
            // are listed silently.
            if (nopLanguage is null && psLanguage.Active)
                result.Warnings.Add($"PrestaShop language {psLanguage.IsoCode} ({psLanguage.Name}) has no matching Nop language and will be skipped.");
        }

        // The default language is shown as "Name (iso)", or null when the shop's default id is not
        // among its languages.
        result.DefaultLanguage = shop.GetLanguage(shop.DefaultLanguageId) is { } defaultLanguage ? $"{defaultLanguage.Name} ({defaultLanguage.IsoCode})" : null;
        result.CurrencyCode = shop.CurrencyCode;

        var nopCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        result.NopPrimaryCurrencyCode = nopCurrency?.CurrencyCode;
        // Currency existence is checked by code across all nopCommerce currencies, apart from the
        // primary-currency comparison that follows.
        result.CurrencyExistsInNop = !string.IsNullOrEmpty(shop.CurrencyCode) && await _currencyService.GetCurrencyByCodeAsync(shop.CurrencyCode) is not null;

        // The mismatch is compared case-insensitively and only when the shop reports a currency
        // code.
        if (!string.IsNullOrEmpty(shop.CurrencyCode) && !string.Equals(shop.CurrencyCode, result.NopPrimaryCurrencyCode, StringComparison.OrdinalIgnoreCase))
            result.Warnings.Add(string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Currency.MismatchWarning"), shop.CurrencyCode, result.NopPrimaryCurrencyCode));

        // Only an explicit false warns; an unknown value does not.
        if (shop.FriendlyUrls == false)
            result.Warnings.Add(await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.PrestashopMigrationToolkit.FriendlyUrls.DisabledWarning"));

        // ShopId 0 on a multishop installation means the default shop will be used, which is
        // flagged.
        if (shop.MultishopEnabled && settings.ShopId == 0)
            result.Warnings.Add(await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Multishop.DefaultUsedWarning"));

        if (!string.IsNullOrWhiteSpace(settings.ShopTimeZoneId) && PsDateHelper.FindTimeZone(settings.ShopTimeZoneId) is null)
            result.Warnings.Add($"The configured PrestaShop time zone '{settings.ShopTimeZoneId}' is not a known time zone on this server; dates will be converted using the server time zone.");

        // Counts run last and receive the probed shop, so resources that are not granted show an
        // error instead of a request.
        result.Counts = await GetCountsAsync(settings, shop, cancellationToken);

        return result;
    }

    /// <summary>
    /// Gets a cached connection check.
    /// </summary>
    public virtual async Task<ConnectionInfoModel> GetCachedConnectionAsync(PrestashopMigrationSettings settings, int storeId, CancellationToken cancellationToken)
    {
        // The key depends only on the store id, so a report is reused for that store even if the
        // settings passed in differ, until it expires or ClearConnectionCacheAsync runs.
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(PrestashopMigrationDefaults.ConnectionCacheKey, storeId);
        // A cache time of 1 keeps a stored report only briefly.
        cacheKey.CacheTime = 1;

        // On a cache miss the full check runs with the captured settings and cancellation token,
        // and its report, failed or not, is stored.
        return await _staticCacheManager.GetAsync(cacheKey, async () => await CheckConnectionAsync(settings, storeId, cancellationToken));
    }

    /// <summary>
    /// Clears the cached connection checks.
    /// </summary>
    public virtual async Task ClearConnectionCacheAsync()
    {
        // Removes the cached reports for every store at once, by their shared key prefix.
        await _staticCacheManager.RemoveByPrefixAsync(PrestashopMigrationDefaults.ConnectionCachePrefix);
    }

    #endregion
}
