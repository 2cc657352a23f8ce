/*
 * Reads a PrestaShop store through its webservice for a migration. It can test the connection,
 * take a one-shot snapshot of shop settings and reference lists, count rows, page through a
 * resource by id cursor, fetch rows in batches by id or parent value, and download images and
 * attachments. Every JSON request goes through the injected client, and GetItems flattens each
 * response into a list of objects whatever wrapper it arrives in. GetShopInfoAsync loads each
 * resource with GetAllAsync inside TryReadAsync, so an API error for one resource becomes a
 * warning on the ShopInfo while the other resources still load. Configuration must be read before
 * languages, and the default language must be settled before order states, carriers, groups and
 * countries, because their localized names are read in that language.
 */
using System.Runtime.CompilerServices;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using Nop.Core;
using Nop.Services.Common;
using Nop.Services.Security;
using System.Globalization;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;

/// <summary>
/// Keeps no state beyond the two injected services, so one instance can serve several calls; every
/// public member is virtual.
/// </summary>
public class PrestashopWebserviceSource : IPrestashopSource
{
    protected readonly PrestashopFileDownloader _fileDownloader;
    protected readonly PrestashopWebserviceClient _client;

    public PrestashopWebserviceSource(
        PrestashopFileDownloader fileDownloader,
        PrestashopWebserviceClient client)
    {
        _fileDownloader = fileDownloader;
        _client = client;
    }

    /// <summary>
    /// Accepts three response shapes: a bare array, which keeps only its object entries; an object
    /// whose first array-valued or object-valued property holds the data; or anything else, which
    /// gives an empty list. The first qualifying property wins even if it is an empty array, and
    /// properties of other kinds are skipped. Example: an object with one property holding two
    /// objects and one number gives a list of the two objects.
    /// </summary>
    public static IList<JsonElement> GetItems(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array)
            return root.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).ToList();

        if (root.ValueKind != JsonValueKind.Object)
            return [];

        foreach (var property in root.EnumerateObject())
        {
            // A property with the name held in PrestashopApiConstants.Prestashop is passed over,
            // so a wrapper under that name is not taken as the data.
            if (property.NameEquals(PrestashopApiConstants.Prestashop)) continue;

            if (property.Value.ValueKind == JsonValueKind.Array)
                return property.Value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).ToList();

            if (property.Value.ValueKind == JsonValueKind.Object)
                return [property.Value];
        }

        return [];
    }

    /// <summary>
    /// Success only means the root request did not throw PrestashopApiException; any other
    /// exception, cancellation included, propagates to the caller.
    /// </summary>
    public virtual async Task<(bool Ok, string? ErrorMessage)> TestAsync(PrestashopMigrationSettings settings, CancellationToken cancellationToken)
    {
        try
        {
            await _client.GetRootXmlAsync(settings, cancellationToken);
            return (true, null);
        }
        catch (PrestashopApiException apiException)
        {
            return (false, apiException.Message);
        }
    }

    public virtual async Task<ShopInfo> GetShopInfoAsync(PrestashopMigrationSettings settings, CancellationToken cancellationToken)
    {
        // Only resources flagged FullByDefault count as granted, and HasResource on that set
        // decides which of the later reads are attempted.
        var (_, grantedResources) = await _client.GetRootXmlAsync(settings, cancellationToken);
        var shop = new ShopInfo
        {
            StoreUrl = MigrationSettingsService.NormalizeStoreUrl(settings.StoreUrl)
        };

        foreach (var resource in grantedResources.Where(item => item.FullByDefault).Select(item => item.Name))
            shop.GrantedResources.Add(resource);

        if (shop.HasResource(PrestashopApiConstants.Configurations))
        {
            // ConfigurationReadable becomes true only if both configuration queries succeed. If
            // the second one fails, the values from the first stay in Configurations, but the
            // fixed fallback ids below still overwrite the group and category ids.
            await TryReadAsync(shop, "configurations", async () =>
            {
                var rows = await GetAllAsync(settings, PrestashopApiConstants.Configurations, new Dictionary<string, string>
                {
                    ["filter[name]"] = PrestashopResources.ListFilter(PrestashopMigrationDefaults.PrestashopConfigurationNames)
                }, cancellationToken);

                // Rows are grouped by name without regard to case, and rows without a name are
                // dropped. PickConfiguration then chooses the one value that applies to
                // settings.ShopId out of the global row and any per-shop rows.
                foreach (var group in rows
                             .GroupBy(row => PrestashopJson.Str(row, PrestashopApiConstants.Name) ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                             .Where(group => !string.IsNullOrEmpty(group.Key)))
                {
                    shop.Configurations[group.Key] = PickConfiguration(group.ToList(), settings.ShopId);
                }

                // This second query uses a pattern filter on names that begin with the order-state
                // prefix, so every such key is fetched without listing the names.
                var states = await GetAllAsync(settings, PrestashopApiConstants.Configurations, new Dictionary<string, string>
                {
                    ["filter[name]"] = $"[{PrestashopMigrationDefaults.OrderStateConfigurationPrefix}]%"
                }, cancellationToken);

                foreach (var group in states
                             .GroupBy(row => PrestashopJson.Str(row, PrestashopApiConstants.Name) ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                             .Where(group => !string.IsNullOrEmpty(group.Key)))
                {
                    // Only values that parse as positive integers are kept, keyed by the name with
                    // the prefix removed. For example, a row whose name is the prefix followed by
                    // SHIPPED, with value "4", stores OrderStateIds["SHIPPED"] = 4. Replace
                    // removes every occurrence of the prefix, not only the leading one.
                    if (long.TryParse(PickConfiguration(group.ToList(), settings.ShopId), NumberStyles.Integer, CultureInfo.InvariantCulture, out var stateId) && stateId > 0)
                        shop.OrderStateIds[group.Key.Replace(PrestashopMigrationDefaults.OrderStateConfigurationPrefix, string.Empty, StringComparison.OrdinalIgnoreCase)] = stateId;
                }

                shop.ConfigurationReadable = true;
            });
        }
        else
        {
            shop.Warnings.Add(
                "The webservice account cannot read configurations, so default language, currency and country could not be detected.");
        }

        shop.Version = shop.GetConfiguration(PrestashopApiConstants.ConfigVersion);
        // A shop name that is already set is kept; otherwise the configured shop name is used.
        shop.ShopName = string.IsNullOrWhiteSpace(shop.ShopName) ? shop.GetConfiguration(PrestashopApiConstants.ConfigShopName) : shop.ShopName;
        shop.Email = shop.GetConfiguration(PrestashopApiConstants.ConfigShopEmail);
        // The configured ids come back as long and are narrowed to int for the language, currency
        // and country ids.
        shop.DefaultLanguageId = (int)shop.GetConfigurationLong(PrestashopApiConstants.ConfigDefaultLanguage);
        shop.DefaultCurrencyId = (int)shop.GetConfigurationLong(PrestashopApiConstants.ConfigDefaultCurrency);
        shop.DefaultCountryId = (int)shop.GetConfigurationLong(PrestashopApiConstants.ConfigDefaultCountry);
        shop.TimeZoneId = shop.GetConfiguration(PrestashopApiConstants.ConfigTimeZone);
        shop.WeightUnit = shop.GetConfiguration(PrestashopApiConstants.ConfigWeightUnit);
        shop.DimensionUnit = shop.GetConfiguration(PrestashopApiConstants.ConfigDimensionUnit);
        var rewritingSettings = shop.GetConfiguration(PrestashopApiConstants.ConfigRewritingSettings);
        // FriendlyUrls has three states: null when the setting is absent, true only when the
        // trimmed value equals ConfigTrue, and false otherwise.
        shop.FriendlyUrls = rewritingSettings == null ? null : rewritingSettings.Trim() == PrestashopApiConstants.ConfigTrue;
        shop.ProductRoute = shop.GetConfiguration(PrestashopApiConstants.ConfigProductRoute);
        shop.CategoryRoute = shop.GetConfiguration(PrestashopApiConstants.ConfigCategoryRoute);
        shop.CmsRoute = shop.GetConfiguration(PrestashopApiConstants.ConfigCmsRoute);
        shop.ManufacturerRoute = shop.GetConfiguration(PrestashopApiConstants.ConfigManufacturerRoute);
        shop.SupplierRoute = shop.GetConfiguration(PrestashopApiConstants.ConfigSupplierRoute);
        shop.OutOfStockDefault = (int)shop.GetConfigurationLong(PrestashopApiConstants.ConfigOutOfStock);
        // Stock management counts as on unless the value is explicitly ConfigFalse, so a missing
        // setting gives true; TaxEnabled below follows the same rule. MultishopEnabled, by
        // contrast, needs an explicit ConfigTrue.
        shop.StockManagement = shop.GetConfiguration(PrestashopApiConstants.ConfigStockManagement)?.Trim() != PrestashopApiConstants.ConfigFalse;
        shop.MultishopEnabled = shop.GetConfiguration(PrestashopApiConstants.ConfigMultishopActive)?.Trim() == PrestashopApiConstants.ConfigTrue;
        shop.HomeCategoryId = shop.GetConfigurationLong(PrestashopApiConstants.ConfigHomeCategory);
        shop.RootCategoryId = shop.GetConfigurationLong(PrestashopApiConstants.ConfigRootCategory);
        shop.UnidentifiedGroupId = shop.GetConfigurationLong(PrestashopApiConstants.ConfigUnidentifiedGroup);
        shop.GuestGroupId = shop.GetConfigurationLong(PrestashopApiConstants.ConfigGuestGroup);
        shop.CustomerGroupId = shop.GetConfigurationLong(PrestashopApiConstants.ConfigCustomerGroup);
        shop.TaxEnabled = shop.GetConfiguration(PrestashopApiConstants.ConfigTaxEnabled)?.Trim() != PrestashopApiConstants.ConfigFalse;

        // When configuration could not be read, whether the resource was not granted or a query
        // failed, fixed ids replace whatever was derived for the three customer groups and the
        // root and home categories.
        if (!shop.ConfigurationReadable)
        {
            shop.UnidentifiedGroupId = 1;
            shop.GuestGroupId = 2;
            shop.CustomerGroupId = 3;
            shop.RootCategoryId = 1;
            shop.HomeCategoryId = 2;
        }

        // Languages are read without a HasResource check, so a missing grant shows up as a warning
        // from TryReadAsync. The locale prefers the language-code field and falls back to the
        // locale field.
        await TryReadAsync(shop, "languages", async () =>
        {
            foreach (var row in await GetAllAsync(settings, PrestashopApiConstants.Languages, filters: null, cancellationToken))
            {
                shop.Languages.Add(new PsLanguage
                {
                    Id = (int)PrestashopJson.Id(row),
                    IsoCode = PrestashopJson.Str(row, PrestashopApiConstants.IsoCode)?.Trim().ToLowerInvariant(),
                    Locale = PrestashopJson.Str(row, PrestashopApiConstants.LanguageCode)?.Trim() ?? PrestashopJson.Str(row, PrestashopApiConstants.Locale)?.Trim(),
                    Name = PrestashopJson.Str(row, PrestashopApiConstants.Name),
                    Active = PrestashopJson.Bool(row, PrestashopApiConstants.Active)
                });
            }
        });

        // When the configured default language is 0 or not in the list, the first active language
        // is used, then the first language, then 0. Example: a configured id of 5, with languages
        // 1 (inactive) and 2 (active), gives 2.
        if (shop.DefaultLanguageId == 0 || shop.GetLanguage(shop.DefaultLanguageId) == null)
            shop.DefaultLanguageId = shop.Languages.FirstOrDefault(language => language.Active)?.Id ?? shop.Languages.FirstOrDefault()?.Id ?? 0;

        // The default language id is captured after the fallback, and the order-state, carrier,
        // group and country closures read localized names in it.
        var defaultLanguageId = shop.DefaultLanguageId;

        // A currency without a conversion rate is treated as 1, and a repeated id overwrites the
        // earlier entry.
        await TryReadAsync(shop, "currencies", async () =>
        {
            foreach (var row in await GetAllAsync(settings, PrestashopApiConstants.Currencies, filters: null, cancellationToken))
            {
                var id = (int)PrestashopJson.Id(row);
                shop.Currencies[id] = new PsCurrency
                {
                    Id = id,
                    IsoCode = PrestashopJson.Str(row, PrestashopApiConstants.IsoCode)?.Trim().ToUpperInvariant(),
                    ConversionRate = PrestashopJson.Dec(row, PrestashopApiConstants.ConversionRate) ?? decimal.One
                };
            }
        });

        // An unknown default currency falls back to the first currency whose rate is exactly 1,
        // then to the first key, then to 0 when no currencies were read. Example: currencies {1:
        // 0.9, 2: 1} with a configured id of 7 give 2.
        if (!shop.Currencies.ContainsKey(shop.DefaultCurrencyId))
            shop.DefaultCurrencyId = shop.Currencies.Values.FirstOrDefault(currency => currency.ConversionRate == decimal.One)?.Id ?? shop.Currencies.Keys.FirstOrDefault();

        // CurrencyCode stays null when the chosen default id has no currency entry.
        shop.CurrencyCode = shop.Currencies.TryGetValue(shop.DefaultCurrencyId, out var defaultCurrency) ? defaultCurrency.IsoCode : null;

        if (shop.HasResource(PrestashopApiConstants.Shops))
        {
            await TryReadAsync(shop, PrestashopApiConstants.Shops, async () =>
            {
                // Shop URLs are fetched only when that resource is granted; otherwise the list is
                // empty and every shop gets a null Url.
                var shopUrls = shop.HasResource(PrestashopApiConstants.ShopUrls)
                    ? await GetAllAsync(settings, PrestashopApiConstants.ShopUrls, filters: null, cancellationToken)
                    : [];

                foreach (var row in await GetAllAsync(settings, PrestashopApiConstants.Shops, filters: null, cancellationToken))
                {
                    var id = PrestashopJson.Id(row);
                    // Among the URL rows for this shop, OrderByDescending on the main flag puts
                    // main rows first. With no matching row, FirstOrDefault yields a default
                    // JsonElement whose ValueKind is Undefined, and that is what the Url test
                    // below checks.
                    var url = shopUrls
                        .Where(item => PrestashopJson.Long(item, PrestashopApiConstants.IdShop) == id)
                        .OrderByDescending(item => PrestashopJson.Bool(item, PrestashopApiConstants.Main))
                        .FirstOrDefault();

                    // A shop counts as active unless the row says otherwise. The Url is the SSL
                    // domain, or the plain domain when that is absent, followed by the physical
                    // and virtual URIs.
                    shop.Shops.Add(new PsShop
                    {
                        Id = id,
                        Name = PrestashopJson.Str(row, PrestashopApiConstants.Name),
                        Active = PrestashopJson.Bool(row, PrestashopApiConstants.Active, true),
                        Url = url.ValueKind == JsonValueKind.Undefined
                            ? null
                            : (PrestashopJson.Str(url, PrestashopApiConstants.DomainSsl) ?? PrestashopJson.Str(url, PrestashopApiConstants.Domain))
                              + PrestashopJson.Str(url, PrestashopApiConstants.PhysicalUri) + PrestashopJson.Str(url, PrestashopApiConstants.VirtualUri)
                    });
                }
            });
        }

        // More than one listed shop also marks the store as multishop; the |= operator can set the
        // flag but never clears a configured true.
        shop.MultishopEnabled |= shop.Shops.Count > 1;

        if (shop.HasResource(PrestashopApiConstants.OrderStates))
        {
            await TryReadAsync(shop, "order_states", async () =>
            {
                foreach (var row in await GetAllAsync(settings, PrestashopApiConstants.OrderStates, filters: null, cancellationToken))
                {
                    var id = PrestashopJson.Id(row);
                    // Order states are keyed by id, and each name is taken in the default language
                    // captured above.
                    shop.OrderStates[id] = new PsOrderState
                    {
                        Id = id,
                        Name = PrestashopJson.Lang(row, PrestashopApiConstants.Name, defaultLanguageId),
                        Paid = PrestashopJson.Bool(row, PrestashopApiConstants.Paid),
                        Shipped = PrestashopJson.Bool(row, PrestashopApiConstants.Shipped),
                        Delivery = PrestashopJson.Bool(row, PrestashopApiConstants.Delivery),
                        Logable = PrestashopJson.Bool(row, PrestashopApiConstants.Logable),
                        Invoice = PrestashopJson.Bool(row, PrestashopApiConstants.Invoice),
                        ModuleName = PrestashopJson.Str(row, PrestashopApiConstants.ModuleName)
                    };
                }
            });
        }

        if (shop.HasResource(PrestashopApiConstants.Carriers))
        {
            await TryReadAsync(shop, "carriers", async () =>
            {
                foreach (var row in await GetAllAsync(settings, PrestashopApiConstants.Carriers, filters: null, cancellationToken))
                {
                    var id = PrestashopJson.Id(row);
                    // A carrier without a reference id gets 0.
                    shop.Carriers[id] = new PsCarrier
                    {
                        Id = id,
                        ReferenceId = PrestashopJson.Long(row, PrestashopApiConstants.IdReference) ?? 0,
                        Name = PrestashopJson.Str(row, PrestashopApiConstants.Name),
                        Delay = PrestashopJson.Lang(row, PrestashopApiConstants.Delay, defaultLanguageId),
                        TrackingUrl = PrestashopJson.Str(row, PrestashopApiConstants.Url)
                    };
                }
            });
        }

        if (shop.HasResource(PrestashopApiConstants.Groups))
        {
            await TryReadAsync(shop, "groups", async () =>
            {
                foreach (var row in await GetAllAsync(settings, PrestashopApiConstants.Groups, filters: null, cancellationToken))
                {
                    var id = PrestashopJson.Id(row);
                    // Groups keep both the default-language name and the full set of localized
                    // names. A missing reduction gives 0, a missing price display method gives 0,
                    // and prices are shown unless the row says otherwise.
                    shop.Groups[id] = new PsGroup
                    {
                        Id = id,
                        Name = PrestashopJson.Lang(row, PrestashopApiConstants.GroupName, defaultLanguageId),
                        Names = PrestashopJson.Langs(row, PrestashopApiConstants.GroupName),
                        Reduction = PrestashopJson.Dec(row, PrestashopApiConstants.Reduction) ?? 0M,
                        PriceDisplayMethod = PrestashopJson.Int(row, PrestashopApiConstants.PriceDisplayMethod) ?? 0,
                        ShowPrices = PrestashopJson.Bool(row, PrestashopApiConstants.ShowPrices, true)
                    };
                }
            });
        }

        if (shop.HasResource(PrestashopApiConstants.Countries))
        {
            await TryReadAsync(shop, "countries", async () =>
            {
                foreach (var row in await GetAllAsync(settings, PrestashopApiConstants.Countries, filters: null, cancellationToken))
                {
                    var id = PrestashopJson.Id(row);
                    shop.Countries[id] = new PsCountry
                    {
                        Id = id,
                        IsoCode = PrestashopJson.Str(row, PrestashopApiConstants.IsoCode)?.Trim().ToUpperInvariant(),
                        Name = PrestashopJson.Lang(row, PrestashopApiConstants.Name, defaultLanguageId),
                        ContainsStates = PrestashopJson.Bool(row, PrestashopApiConstants.ContainsStates)
                    };
                }
            });
        }

        if (shop.HasResource(PrestashopApiConstants.States))
        {
            await TryReadAsync(shop, "states", async () =>
            {
                // States are requested with the full display instead of the DisplayAll default
                // that the other reads use.
                foreach (var row in await GetAllAsync(settings, PrestashopApiConstants.States, filters: null, cancellationToken, display: PrestashopApiConstants.DisplayFull))
                {
                    var id = PrestashopJson.Id(row);
                    shop.States[id] = new PsState
                    {
                        Id = id,
                        CountryId = PrestashopJson.Long(row, PrestashopApiConstants.IdCountry) ?? 0,
                        IsoCode = PrestashopJson.Str(row, PrestashopApiConstants.IsoCode)?.Trim(),
                        Name = PrestashopJson.Str(row, PrestashopApiConstants.Name)
                    };
                }
            });
        }

        // When no default country is known and exactly one country was read, that country becomes
        // the default.
        if (shop.DefaultCountryId == 0 && shop.Countries.Count == 1)
            shop.DefaultCountryId = (int)shop.Countries.Keys.First();

        return shop;
    }

    /// <summary>
    /// Requests only the id field, with no sort or limit, and counts the objects returned. An API
    /// error gives a null count with the message, and other exceptions propagate.
    /// </summary>
    public virtual async Task<(int? Count, string? ErrorMessage)> CountAsync(PrestashopMigrationSettings settings, string resource, IDictionary<string, string>? filters, CancellationToken cancellationToken)
    {
        try
        {
            var root = await _client.GetDataAsync(settings, resource, PrestashopResources.BuildQuery(PrestashopApiConstants.Id, filters, null, null), cancellationToken);
            return (GetItems(root).Count, null);
        }
        catch (PrestashopApiException apiException)
        {
            return (null, apiException.Message);
        }
    }

    /// <summary>
    /// Keyset paging: each request asks for ids above the cursor, and the cursor then moves to the
    /// highest id on the page. A caller can resume from a saved LastId by passing it as afterId.
    /// </summary>
    public virtual async IAsyncEnumerable<PsPage> ReadPagesAsync(
        PrestashopMigrationSettings settings,
        string resource,
        IDictionary<string, string>? filters,
        string? sort,
        int pageSize,
        long afterId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Page sizes outside the allowed range are forced into it; for example, 0 becomes 1, and
        // any value above MaxPageSize becomes MaxPageSize.
        pageSize = Math.Clamp(pageSize, 1, PrestashopMigrationDefaults.MaxPageSize);

        // A negative afterId is treated as 0, so the first request starts from id 1.
        var cursor = Math.Max(0, afterId);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The id filter is merged over the caller's filters through With, which replaces any
            // id filter they passed. The sort defaults to ascending id, and the limit is a plain
            // count with no offset.
            var query = PrestashopResources.BuildQuery(PrestashopApiConstants.DisplayFull, With(filters, PrestashopApiConstants.Id, PrestashopResources.IdsFrom(cursor + 1)), sort ?? PrestashopApiConstants.IdSortAscending, pageSize.ToString(CultureInfo.InvariantCulture));

            var root = await _client.GetDataAsync(settings, resource, query, cancellationToken);
            var items = GetItems(root);

            if (!items.Any())
                yield break;

            // If the highest id on a page is not past the cursor, the API has ignored the id
            // filter. Repeating the same query would then loop forever, so the method throws
            // instead.
            var pageMaximumId = items.Max(item => PrestashopJson.Id(item));
            if (pageMaximumId <= cursor)
                throw new PrestashopApiException($"PrestaShop {resource} API returned the same object again after id {cursor} (lowest id on the page: {items.Min(item => PrestashopJson.Id(item))}).");

            // A full page means more may follow. Example: 250 rows with pageSize 100 give pages of
            // 100, 100 and 50, and the last has HasMore false. With exactly 200 rows, the second
            // page is full, so one more request returns nothing and ends the sequence.
            var page = new PsPage
            {
                Items = items,
                LastId = pageMaximumId,
                HasMore = items.Count >= pageSize
            };

            // The consumer gets each page before the next request is sent, so stopping the
            // enumeration early stops further requests.
            yield return page;

            if (!page.HasMore)
                yield break;

            cursor = pageMaximumId;
        }
    }

    /// <summary>
    /// Copies the filters into a new case-insensitive dictionary and sets the field, leaving the
    /// caller's dictionary unchanged and replacing an existing key that differs only in case.
    /// Source keys that differ only in case make the copy throw ArgumentException.
    /// </summary>
    protected static Dictionary<string, string> With(IDictionary<string, string>? filters, string field, string value)
    {
        return new Dictionary<string, string>(filters ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
        {
            [field] = value
        };
    }

    /// <summary>
    /// Drops non-positive ids and formats the rest in the invariant culture before treating them as
    /// values of the id field.
    /// </summary>
    public virtual async Task<IList<JsonElement>> GetByIdsAsync(PrestashopMigrationSettings settings, string resource, IEnumerable<long> ids, CancellationToken cancellationToken)
    {
        return await GetByParentAsync(settings, resource, PrestashopApiConstants.Id, ids
            .Where(id => id > 0)
            .Select(id => id.ToString(CultureInfo.InvariantCulture)), null, cancellationToken);
    }

    public virtual async Task<IList<JsonElement>> GetByParentAsync(PrestashopMigrationSettings settings, string resource, string parentField, IEnumerable<string> parentValues, IDictionary<string, string>? extraFilters, CancellationToken cancellationToken)
    {
        var result = new List<JsonElement>();
        // Blank values are dropped and duplicates removed before the values are split into chunks
        // of ChildIdsPerRequest. Each chunk becomes one request with a list filter and no limit,
        // and results are appended in chunk order. Empty input sends no requests and returns an
        // empty list.
        foreach (var chunk in parentValues.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct().Chunk(PrestashopMigrationDefaults.ChildIdsPerRequest))
        {
            var query = PrestashopResources.BuildQuery(PrestashopApiConstants.DisplayFull, With(extraFilters, parentField, PrestashopResources.ListFilter(chunk)), PrestashopApiConstants.IdSortAscending, null);
            result.AddRange(GetItems(await _client.GetDataAsync(settings, resource, query, cancellationToken)));
        }

        return result;
    }

    /// <summary>
    /// Builds a direct storefront URL when the storefront mode applies to the image type, sending
    /// no credentials. Otherwise, including product images without a positive imageId, it uses the
    /// authenticated webservice image path.
    /// </summary>
    public virtual async Task<(byte[]? Data, string ContentType, string? Error)> GetImageAsync(PrestashopMigrationSettings settings, string imageType, long objectId, long? imageId, string? linkRewrite, long maxBytes, CancellationToken cancellationToken)
    {
        string? authorization = null;
        var normalizedStore = MigrationSettingsService.NormalizeStoreUrl(settings.StoreUrl);
        var objectIdText = objectId.ToString(CultureInfo.InvariantCulture);

        string url;
        if (settings.ImageSourceMode == ImageSourceMode.StorefrontUrl && imageType == PrestashopApiConstants.ImageTypeImages && imageId is > 0)
        {
            var typeName = string.IsNullOrWhiteSpace(settings.ImageTypeName) ? PrestashopMigrationDefaults.DefaultImageTypeName : settings.ImageTypeName.Trim();
            // A blank link rewrite is replaced by the default constant; any other value is trimmed
            // and percent-escaped so it forms a single path segment.
            var rewrite = string.IsNullOrWhiteSpace(linkRewrite) ? PrestashopApiConstants.DefaultLinkRewrite : Uri.EscapeDataString(linkRewrite.Trim());
            // The pattern is the image id, a dash and the escaped type name, then a slash, the
            // rewrite and ".jpg", all appended directly to the normalized store URL. Example:
            // image 42 with rewrite "red-shirt" and type T gives "42-T/red-shirt.jpg" after the
            // store URL.
            url = $"{normalizedStore}{imageId.Value.ToString(CultureInfo.InvariantCulture)}-{Uri.EscapeDataString(typeName)}/{rewrite}.jpg";
        }
        else if (settings.ImageSourceMode == ImageSourceMode.StorefrontUrl && imageType == PrestashopApiConstants.ImageTypeCategories)
        {
            var rewrite = string.IsNullOrWhiteSpace(linkRewrite) ? PrestashopApiConstants.DefaultLinkRewrite : Uri.EscapeDataString(linkRewrite.Trim());
            // Category images use the fixed category_default type name, ignoring
            // settings.ImageTypeName.
            url = $"{normalizedStore}c/{objectIdText}-category_default/{rewrite}.jpg";
        }
        else if (settings.ImageSourceMode == ImageSourceMode.StorefrontUrl && imageType == PrestashopApiConstants.ImageTypeManufacturers)
        {
            url = normalizedStore + "img/m/" + objectIdText + ".jpg";
        }
        else if (settings.ImageSourceMode == ImageSourceMode.StorefrontUrl && imageType == PrestashopApiConstants.ImageTypeSuppliers)
        {
            url = normalizedStore + "img/su/" + objectIdText + ".jpg";
        }
        else
        {
            // The URL asks for a non-JSON response, and only this branch sets the authorization
            // header.
            url = PrestashopWebserviceClient.BuildUrl(settings, PrestashopResources.ImagePath(imageType, objectId, imageId, settings.ImageTypeName), null, json: false);
            authorization = PrestashopWebserviceClient.GetAuthorizationHeader(settings);
        }

        var (data, contentType, _, error) = await _fileDownloader.DownloadAsync(url, authorization, maxBytes, imagesOnly: true, cancellationToken);
        // The file name returned by the downloader is discarded. Any error message gets the
        // requested URL appended, passed through MaskUrl first.
        return (data, contentType, error == null ? null : error + " Requested URL: " + PrestashopWebserviceClient.MaskUrl(settings, url) + ".");
    }

    /// <summary>
    /// Attachments always come from the authenticated webservice, and the downloader's result, file
    /// name included, is returned unchanged.
    /// </summary>
    public virtual Task<(byte[]? Data, string ContentType, string FileName, string? Error)> GetAttachmentFileAsync(PrestashopMigrationSettings settings, long attachmentId, long maxBytes, CancellationToken cancellationToken)
    {
        var url = PrestashopWebserviceClient.BuildUrl(settings, PrestashopResources.AttachmentFilePath(attachmentId), null, json: false);
        return _fileDownloader.DownloadAsync(url,
            PrestashopWebserviceClient.GetAuthorizationHeader(settings),
            maxBytes,
            imagesOnly: false,
            cancellationToken);
    }

    /// <summary>
    /// Offset paging that holds every row in memory. It stops at the first page shorter than
    /// MaxPageSize. Example: if MaxPageSize were 100, 250 rows would be fetched at offsets 0, 100
    /// and 200, giving 100, 100 and 50. Exactly 200 rows would need a fourth request that returns
    /// nothing.
    /// </summary>
    public virtual async Task<IList<JsonElement>> GetAllAsync(
        PrestashopMigrationSettings settings,
        string resource,
        IDictionary<string, string>? filters = null,
        CancellationToken cancellationToken = default,
        string? sort = null,
        string? display = null)
    {
        var result = new List<JsonElement>();
        var offset = 0;

        while (true)
        {
            // The ascending-id default sort keeps row order the same between requests, so
            // successive offsets neither skip nor repeat rows.
            var query = PrestashopResources.BuildQuery(display ?? PrestashopApiConstants.DisplayAll, filters, sort ?? PrestashopApiConstants.IdSortAscending, $"{offset},{PrestashopMigrationDefaults.MaxPageSize}");
            var page = GetItems(await _client.GetDataAsync(settings, resource, query, cancellationToken));
            result.AddRange(page);

            if (page.Count != PrestashopMigrationDefaults.MaxPageSize)
                break;

            offset += PrestashopMigrationDefaults.MaxPageSize;
        }

        return result;
    }

    // Configuration rows are cumulative: the global value is stored once and every
    // "exception" for a specific shop is a second row carrying id_shop.
    protected static string? PickConfiguration(IList<JsonElement> rows, int shopId)
    {
        // Priority is a row for the requested shop when shopId is positive, then a row with
        // neither a shop nor a shop group, then the first row; with no rows the result is null.
        // Example: a global row "A" and a shop-2 row "B" give B for shopId 2, and A for shopId 0
        // or 3.
        JsonElement row;
        if (shopId > 0)
            row = rows.FirstOrDefault(item => PrestashopJson.Long(item, PrestashopApiConstants.IdShop) == shopId);
        else
            row = default;

        // A default JsonElement has ValueKind Undefined, so that is how a failed FirstOrDefault is
        // detected.
        if (row.ValueKind == JsonValueKind.Undefined)
        {
            row = rows.FirstOrDefault(item =>
                (PrestashopJson.Long(item, PrestashopApiConstants.IdShop) ?? 0) == 0 &&
                (PrestashopJson.Long(item, PrestashopApiConstants.IdShopGroup) ?? 0) == 0);
        }

        if (row.ValueKind == JsonValueKind.Undefined)
            row = rows.FirstOrDefault();

        if (row.ValueKind == JsonValueKind.Undefined)
            return null;

        var value = PrestashopJson.Get(row, PrestashopApiConstants.Value);

        // A scalar value is returned as a string. An array value is localized: it is first read
        // through Lang with language id 0, then falls back to the Language property of the first
        // array entry.
        if (value == null || value.Value.ValueKind != JsonValueKind.Array)
            return PrestashopJson.Str(row, PrestashopApiConstants.Value);

        return PrestashopJson.Lang(row, PrestashopApiConstants.Value, 0) ?? value.Value.EnumerateArray().Select(entry => PrestashopJson.Str(entry, PrestashopApiConstants.Language)).FirstOrDefault();
    }

    /// <summary>
    /// Catches only PrestashopApiException and records it as a warning that includes the given
    /// name; other exceptions, cancellation included, propagate. Anything the action already added
    /// to the shop before failing stays there.
    /// </summary>
    protected static async Task TryReadAsync(ShopInfo shop, string name, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (PrestashopApiException apiException)
        {
            shop.Warnings.Add($"The API is not allowed to read '{name}': {apiException.Message}");
        }
    }
}
