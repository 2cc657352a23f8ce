/*
 * Decides where requests that no store route claims should be redirected, and maintains the table
 * of migrated redirect rows behind those decisions. FindAsync normalizes the path and tries three
 * layers in order: the legacy search form, the cached per-store dictionary of redirect rows keyed
 * by a SHA-256 hash of store id and path, and ResolvePatternAsync, which maps id-based paths and
 * legacy query parameters to store entities through MigrationMapService. Before the table and
 * pattern layers run, IsNopRoute and a slug check stop paths the store already serves.
 * BuildTargetUrl turns a match into the final Location value, and IncrementHitAsync batches hit
 * counts in a static per-process buffer. Every method that writes or looks up a source path keys
 * it by NormalizePath followed by GetPathHash, so stored hashes and lookup hashes agree.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Seo;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Seo;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;

/// <summary>
/// 301 redirects for incoming requests that do not match a Nop route.
///
/// Match layers:
/// 1. legacy search form URLs,
/// 2. the migrated redirect table (exact normalized path, by hash), and
/// 3. id-based pattern rules and legacy query URLs resolved over the mapping tables.
///
/// The redirect table is loaded once per store and cached; hit counts are buffered
/// in memory and written back at most once per 10 seconds and redirect.
/// </summary>
public class MigrationRedirectService
{
    #region Fields

    /// <summary>
    /// Only ProductUrlStructureTypeId is read, to decide whether product paths get a category slug
    /// in front of them.
    /// </summary>
    protected readonly CatalogSettings _catalogSettings;
    /// <summary>
    /// ReservedUrlRecordSlugs from these settings are treated as store routes by IsNopRoute, but
    /// only for single-segment paths.
    /// </summary>
    protected readonly SeoSettings _seoSettings;
    protected readonly ICategoryService _categoryService;
    protected readonly ILanguageService _languageService;
    protected readonly IRepository<MigrationRedirect> _redirectRepository;
    protected readonly ISettingService _settingService;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly IUrlRecordService _urlRecordService;
    /// <summary>
    /// When SEO-friendly language URLs are off, SplitLanguagePrefixAsync never keeps a prefix, even
    /// for a known store language code.
    /// </summary>
    protected readonly LocalizationSettings _localizationSettings;
    /// <summary>
    /// Translates legacy numeric ids, handles and language rows into mapped store entity names and
    /// ids.
    /// </summary>
    protected readonly MigrationMapService _mapService;

    // Update hit counters at most once per 10 seconds and redirect.
    private static readonly ConcurrentDictionary<int, (int Count, DateTime Flushed)> _hitBuffer = new();

    /// <summary>
    /// There is no slash after "admin", so "/administrator" also matches. ResolvePatternAsync tests
    /// this only after the CMS rule, so "/content/12-x" is still resolved by id, while
    /// "/content/about" falls here.
    /// </summary>
    private static readonly Regex _excludedPathRegex = new(
        @"^/(content/|admin)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Id-based Presta page URLs.
    private static readonly Regex _primaryCmsPageRegex = new(
        @"^/content/(\d+)-.+$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The "s" is optional, so "/brand/12-x" and "/brands/12-x" both yield manufacturer id 12.
    /// </summary>
    private static readonly Regex _primaryManufacturerRegex = new(
        @"^/brands?/(\d+)-.+$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Paths such as "/suppliers/7-acme" yield supplier id 7. The bare "/suppliers" path does not
    /// match and is handled by FixedPaths instead.
    /// </summary>
    private static readonly Regex _primarySupplierRegex = new(
        @"^/suppliers/(\d+)-.+$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the optional category path and group 2 is the product id. For example,
    /// "/shoes/womens/123-golf-shoe.html" gives group 1 "shoes/womens" and id 123. The ".html"
    /// suffix is what separates product paths from category paths.
    /// </summary>
    private static readonly Regex _primaryProductRegex = new(
        @"^/(?:([a-z0-9_\-/]+)/)?(\d+)-.+\.html$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// This matches almost any path with a "digits-" segment, for example "/shoes/12-golf" gives
    /// 12, and it also matches the CMS, brand and supplier shapes. ResolvePatternAsync therefore
    /// tests it after all the other id rules.
    /// </summary>
    private static readonly Regex _primaryCategoryRegex = new(
        @"^/(?:[a-z0-9_\-/]+/)?(\d+)-.+$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Lookups ignore case. Single-segment entries whose target differs from the key also stop
    /// IsNopRoute from claiming the path. Multi-segment keys such as "/us/designers" act only in
    /// the last step of ResolvePatternAsync. The "/suppliers" target is replaced there by
    /// GetSuppliersPathAsync.
    /// </summary>
    public static IReadOnlyDictionary<string, string> FixedPaths { get; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["/us/designers"] = "/manufacturer/all",
            ["/designers"] = "/manufacturer/all",
            ["/cart"] = "/cart",
            ["/cart.php"] = "/cart",
            ["/shippingrules"] = "/shippingandreturns",
            ["/us/login"] = "/login",
            ["/login.php"] = "/login",
            ["/en/login"] = "/login",
            ["/us/registration"] = "/login",
            ["/registration"] = "/login",
            ["/us/history"] = "/customer/returnrequests",
            ["/history"] = "/customer/returnrequests",
            ["/en/designers"] = "/manufacturer/all",
            ["/shopping-cart"] = "/cart",
            ["/de/scarpe-da-golf-da-donna"] = "/c/en/shoes-womens",
            ["/us/scarpe-da-golf-da-donna"] = "/c/en/shoes-womens",
            ["/search"] = "/search",
            ["/search.php"] = "/search",
            ["/en/search"] = "/search",
            ["/product-discontinued"] = "/discontinued",
            ["/buy-now-pay-later"] = "/payment-installments",
            ["/po-pl/raty"] = "/payment-installments",
            ["/about-us"] = "/about-us",
            ["/eu-de/ratenzahlung"] = "/payment-installments",
            ["/contact-us"] = "/contactus",
            ["/es/producto-discontinuado"] = "/discontinued",
            ["/pl/produkt-wycofany"] = "/discontinued",
            ["/stores"] = "/stores",
            ["/sitemap"] = "/sitemap.xml",
            ["/sitemap.php"] = "/sitemap.xml",
            ["/suppliers"] = "/supplier/all",
            ["/browselist-content"] = "/browselist-content",
            ["/browselist"] = "/browselist-content"
        };

    /// <summary>
    /// Keyed by the legacy "controller" query value after every "-lb" has been removed. For
    /// example, "contact-lb" becomes "contact" and maps to "/contactus". The "supplier" entry is
    /// replaced by the settings-dependent suppliers path.
    /// </summary>
    public static IReadOnlyDictionary<string, string> LegacyControllers { get; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["old-products"] = "/discontinued",
            ["order"] = "/cart",
            ["designers"] = "/manufacturer/all",
            ["manufacturer"] = "/manufacturer/all",
            ["authentication"] = "/login",
            ["my-account"] = "/login",
            ["identity"] = "/login",
            ["password"] = "/login",
            ["history"] = "/customer/returnrequests",
            ["order-follow"] = "/customer/returnrequests",
            ["search"] = "/search",
            ["advancedsearch"] = "/search",
            ["instantsearch"] = "/search",
            ["product-fuera-catalogo"] = "/discontinued",
            ["pay-in-installments"] = "/payment-installments",
            ["about"] = "/about-us",
            ["choose-payment-method-for-free"] = "/payment-installments",
            ["contact"] = "/contactus",
            ["producto-fuera-catalogo"] = "/discontinued",
            ["discontinued"] = "/discontinued",
            ["stores"] = "/stores",
            ["sitemap"] = "/sitemap.xml",
            ["supplier"] = "/supplier/all",
            ["category"] = "/c/en/shoes-womens",
            ["brands"] = "/manufacturer/all",
            ["cart"] = "/cart",
            ["browselist"] = "/browselist-content"
        };

    /// <summary>
    /// Compared against the first path segment only, ignoring case, so "checkgiftcart" matches
    /// "CheckGiftCart". Any match makes IsNopRoute report a store route unless a FixedPaths
    /// override applies first.
    /// </summary>
    public static ISet<string> NopRoutePrefixes { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "c",
        "p",
        "p2",
        "search",
        "login",
        "register",
        "cart",
        "onepagecheckout",
        "checkout",
        "ajax",
        "qt",
        "sitemap.xml",
        "robots.txt",
        "customer",
        "deletecustomer",
        "estimateshipping",
        "pushstock",
        "stockpushrequest",
        "wishlist",
        "scrolltotracking",
        "admin",
        "api",
        "CheckGiftCart",
        "ClickAndCollectProductAvalibility",
        "select-language",
        "update-language-setting",
        "update-currency-setting",
        "advancedsearch",
        "shippingandreturns",
        "branding",
        "feeds",
        "express-checkout",
        "discontinued",
        "on-sale",
        "manufacturer",
        "supplier",
        "shoppinggiftlist",
        "privacy-and-cookie-settings",
        "feed",
        "purchaseprotection",
        "landingpage",
        "notify-custom-request",
        "notify-custom-products",
        "contactus",
        "blog",
        "topic",
        "continue-shopping",
        "updateauth",
        "filter-menu",
        "price-change-info",
        "order",
        "newproducts",
        "compareproducts",
    };

    #endregion

    #region Ctor

    /// <summary>
    /// All collaborators are injected. The only state shared across instances and requests is the
    /// static hit buffer.
    /// </summary>
    public MigrationRedirectService(
        CatalogSettings catalogSettings,
        ICategoryService categoryService,
        ILanguageService languageService,
        IRepository<MigrationRedirect> redirectRepository,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IUrlRecordService urlRecordService,
        LocalizationSettings localizationSettings,
        MigrationMapService mapService,
        SeoSettings seoSettings)
    {
        _catalogSettings = catalogSettings;
        _seoSettings = seoSettings;
        _categoryService = categoryService;
        _languageService = languageService;
        _redirectRepository = redirectRepository;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _urlRecordService = urlRecordService;
        _localizationSettings = localizationSettings;
        _mapService = mapService;
    }

    #endregion

    #region Match resolution

    /// <summary>Nop entity id for a Presta numeric id (narrow query, cached per lookup).</summary>
    protected async Task<RedirectEntity> GetEntityByNumericIdAsync(int storeId, PrestashopEntityType entityType, long numericId)
    {
        // Zero or negative ids never have a mapping, so the cache and database are skipped for
        // them.
        if (numericId <= 0)
            return null;

        // The cache key is built per store, entity type and id, so identical legacy ids of
        // different types or stores never collide.
        var key = _staticCacheManager.PrepareKeyForDefaultCache(
            PrestashopMigrationDefaults.RedirectIdCacheKey, storeId, (int)entityType, numericId);

        var entity = await _staticCacheManager.GetAsync(key, async () =>
        {
            var map = await _mapService.GetByNumericIdAsync(storeId, entityType, numericId);
            // On a miss, an empty RedirectEntity is cached instead of null, so an unmapped id is
            // also served from cache on later requests rather than queried again.
            return map is { NopEntityId: not 0 }
                ? new RedirectEntity { EntityName = map.NopEntityName, EntityId = map.NopEntityId }
                : new RedirectEntity();
        });

        // The empty placeholder entity from a miss becomes null here, so callers only ever see
        // entities with a positive id.
        return entity?.EntityId > 0 ? entity : null;
    }

    /// <summary>Nop entity id for a Presta handle/slug (cached per lookup).</summary>
    protected async Task<RedirectEntity> GetEntityByHandleAsync(
        int storeId, PrestashopEntityType entityType, string handle)
    {
        if (string.IsNullOrWhiteSpace(handle))
            return null;

        // The key uses the lower-cased handle, so "Shoes" and "shoes" share one cache entry. The
        // loader, however, queries with the handle as given.
        var key = _staticCacheManager.PrepareKeyForDefaultCache(
            PrestashopMigrationDefaults.RedirectHandleCacheKey, storeId, (int)entityType, handle.ToLowerInvariant());

        var entity = await _staticCacheManager.GetAsync(key, async () =>
        {
            var map = await _mapService.GetByHandleAsync(storeId, entityType, handle);
            return map is { NopEntityId: not 0 }
                ? new RedirectEntity { EntityName = map.NopEntityName, EntityId = map.NopEntityId }
                : new RedirectEntity();
        });

        return entity?.EntityId > 0 ? entity : null;
    }

    /// <summary>
    /// Returns the distinct, non-empty handles of the migrated Language mapping rows for the store,
    /// compared without regard to case, and caches them per store. SplitLanguagePrefixAsync uses
    /// them to drop two-letter legacy prefixes.
    /// </summary>
    protected async Task<IList<string>> GetPrestashopLanguageCodesAsync(int storeId)
    {
        var key = _staticCacheManager.PrepareKeyForDefaultCache(
            PrestashopMigrationDefaults.RedirectLanguagesCacheKey, storeId);
        return await _staticCacheManager.GetAsync(key, async () => (await _mapService.GetByTypeAsync(
                storeId,
                PrestashopEntityType.Language))
            .Select(map => map.Handle)
            .Where(code => !string.IsNullOrEmpty(code))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList());
    }

    /// <summary>
    /// Returns null when the legacy id has no mapping or when the mapped entity has no active slug.
    /// categoryId is passed through so a product path can use a specific category.
    /// </summary>
    protected async Task<(string Path, string EntityName, int EntityId)?> ResolveEntityAsync(
        int storeId,
        PrestashopEntityType entityType,
        long numericId,
        int categoryId = 0)
    {
        var found = await GetEntityByNumericIdAsync(storeId, entityType, numericId);
        if (found is null)
            return null;

        var path = await GetEntityPathAsync(found.EntityName, found.EntityId, categoryId);
        return path is null ? null : (path, found.EntityName, found.EntityId);
    }

    public virtual async Task<string> GetSuppliersPathAsync(int storeId)
    {
        var settings = await _settingService.LoadSettingAsync<PrestashopMigrationSettings>(storeId);
        // In Vendor mode, supplier redirects point to the vendor list, because suppliers were
        // migrated as vendors in that mode.
        return settings.SupplierMode == SupplierMode.Vendor ? "/vendor/all" : "/supplier/all";
    }

    /// <summary>
    /// Returns 0 for a missing, blank, non-numeric or repeated parameter, since repeated values
    /// join as "1,2" and fail to parse. Negative numbers parse, so callers test for a value greater
    /// than 0.
    /// </summary>
    protected static long QueryId(IQueryCollection query, string name)
        => query != null && long.TryParse(query[name].ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;

    #endregion

    #region Nop URL construction and normalization

    /// <summary>
    /// Full store path for a Nop entity by its active URL record slug.
    /// </summary>
    /// <remarks>
    /// With the category/product URL structure, product links are built from the
    /// active URL records of the category and the product:
    /// $"/{categorySlug}/{productSlug}"
    /// </remarks>
    public virtual async Task<string> GetEntityPathAsync(string entityName, int entityId, int categoryId = 0)
    {
        // Language id 0 asks for the slug without a language-specific override. A null or empty
        // slug means there is no page to redirect to.
        var slug = await _urlRecordService.GetActiveSlugAsync(entityId, entityName, 0);
        if (string.IsNullOrEmpty(slug))
            return null;

        // The comparison with "Product" is ordinal and case-sensitive, so only exactly that entity
        // name gets category-prefixed paths.
        if (entityName == "Product" && _catalogSettings.ProductUrlStructureTypeId == (int)ProductUrlStructureType.CategoryProduct)
        {
            if (categoryId == 0)
            {
                var productCategories = await _categoryService.GetProductCategoriesByProductIdAsync(entityId);
                // With no category given, the product category with the lowest DisplayOrder is
                // used. A product with no categories keeps categoryId 0.
                categoryId = productCategories.OrderBy(item => item.DisplayOrder).FirstOrDefault()?.CategoryId ?? 0;
            }

            var categorySlug = categoryId > 0
                ? await _urlRecordService.GetActiveSlugAsync(categoryId, "Category", 0)
                : null;

            // If the category has no active slug, the path falls back to the product slug alone.
            // For example, slugs "shoes" and "golf-shoe" give "/shoes/golf-shoe", and without a
            // category slug the result is "/golf-shoe".
            if (!string.IsNullOrEmpty(categorySlug))
                return $"/{categorySlug}/{slug}";
        }

        return $"/{slug}";
    }

    /// <summary>
    /// Active store redirect rows keyed by path hash. Migrated redirects are a single
    /// set shared by every language, so this is store-wide rather than per language.
    /// </summary>
    protected async Task<Dictionary<string, RedirectEntry>> GetStoreRedirectsAsync(int storeId)
    {
        // The key is per store only. Edits that do not call ClearCacheAsync, such as UpsertAsync,
        // stay invisible until the entry expires.
        var key = _staticCacheManager.PrepareKeyForDefaultCache(PrestashopMigrationDefaults.RedirectCacheKey, storeId);
        key.CacheTime = 60; // rebuilt lazily; edits always go through ClearCacheAsync.

        return await _staticCacheManager.GetAsync(key, async () =>
        {
            // Inactive rows and other stores are filtered in the query, and only the columns
            // needed for matching are loaded.
            var rows = await _redirectRepository.Table
                .Where(redirect => redirect.StoreId == storeId && redirect.IsActive)
                .Select(redirect => new
                {
                    redirect.Id,
                    redirect.SourcePathHash,
                    redirect.TargetUrl,
                    redirect.StatusCode,
                    redirect.NopEntityName,
                    redirect.NopEntityId,
                    redirect.KindId
                })
                .ToListAsync();

            var map = new Dictionary<string, RedirectEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                // If two rows share a hash, the later row in the result overwrites the earlier
                // one.
                map[row.SourcePathHash] = new RedirectEntry
                {
                    Id = row.Id,
                    TargetUrl = row.TargetUrl,
                    StatusCode = row.StatusCode,
                    NopEntityName = row.NopEntityName,
                    NopEntityId = row.NopEntityId,
                    KindId = row.KindId
                };
            }

            return map;
        });
    }

    /// <summary>
    /// Normalizes an inbound request path into the canonical lookup form used by
    /// the redirect table: a leading '/', no trailing slash, no query string, no URL
    /// encoding and lower-cased. An empty path maps to "/".
    /// </summary>
    public static string NormalizePath(string path)
    {
        // Null, empty or whitespace-only input becomes "/" so that it hashes to the root entry.
        if (string.IsNullOrWhiteSpace(path))
            return "/";

        var normalized = path.Trim();

        // The scheme check matters: on some platforms a rooted path like "/foo" parses as an
        // absolute file URI, and it must not be reduced this way.
        if (Uri.TryCreate(normalized, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            normalized = uri.AbsolutePath;
        }

        // The query and fragment are cut before decoding, so an encoded "%3F" in the path survives
        // as a literal '?' instead of truncating it.
        var cut = normalized.IndexOfAny(['?', '#']);
        if (cut >= 0)
            normalized = normalized[..cut];

        // WebUtility.UrlDecode also turns '+' into a space. For example, " /De/Foo%20Bar/?x=1 "
        // becomes "/de/foo bar/" here and "/de/foo bar" after the trailing slash is trimmed.
        normalized = WebUtility.UrlDecode(normalized).ToLowerInvariant();

        if (!normalized.StartsWith('/'))
            normalized = "/" + normalized;

        // Stops at length 1, so "/" and "///" both end up as "/".
        while (normalized.Length > 1 && normalized.EndsWith('/'))
            normalized = normalized[..^1];

        // Truncating to 2000 characters means very long paths that differ only beyond that point
        // share one hash.
        return CommonHelper.EnsureMaximumLength(normalized, 2000);
    }

    public static string GetPathHash(int storeId, string normalizedPath)
    {
        // Putting the store id in front makes the same path in two stores hash differently. The
        // result is 64 upper-case hex characters, and the lookup dictionary ignores case anyway.
        var bytes = Encoding.UTF8.GetBytes($"{storeId}|{normalizedPath}");
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Splits a language prefix off the path: "/de/produkt-x.html" ->
    /// ("/de", "/produkt-x.html") when Nop knows the segment as a language with
    /// SEO-friendly language URLs enabled. A two-letter Presta language code is
    /// dropped without keeping a prefix.
    /// </summary>
    public virtual async Task<(string Prefix, string Remainder)> SplitLanguagePrefixAsync(string path, int storeId)
    {
        // Paths shorter than three characters, such as "/d", cannot carry a two-letter prefix plus
        // a slash and are returned unchanged.
        if (string.IsNullOrEmpty(path) || path.Length < 3)
            return (string.Empty, path);

        var segment = path.TrimStart('/').Split('/')[0];
        if (segment.Length < 2)
            return (string.Empty, path);

        // The remainder keeps its leading slash. For example, "/de/x" gives "/x", and a bare "/de"
        // gives an empty remainder, which becomes "/".
        var rest = path.TrimStart('/')[segment.Length..];
        rest = string.IsNullOrEmpty(rest) ? "/" : rest;

        // Store languages are tested first and may be any length of two or more. A code known both
        // to the store and to the migration therefore keeps its prefix.
        if (_localizationSettings.SeoFriendlyUrlsForLanguagesEnabled
            && (await _languageService.GetAllLanguagesAsync(false, storeId))
            .Any(item => string.Equals(item.UniqueSeoCode, segment, StringComparison.OrdinalIgnoreCase)))
        {
            return ("/" + segment, rest);
        }

        // Only two-letter legacy codes are stripped, and no prefix is kept. Any other first
        // segment leaves the path as it was.
        if (segment.Length == 2 && (await GetPrestashopLanguageCodesAsync(storeId)).Contains(segment, StringComparer.OrdinalIgnoreCase))
            return (string.Empty, rest);

        return (string.Empty, path);
    }

    /// <summary>
    /// Paths Nop will handle itself and that must never be redirected or mapped:
    /// known dynamic route prefixes and reserved slugs (single segment).
    /// </summary>
    public virtual bool IsNopRoute(string[] segments)
    {
        // A null or empty segment array never counts as a store route, so the root path "/" can
        // still reach the redirect layers.
        if (segments == null || segments.Length == 0)
            return false;

        // Explicit redirect overrides win even when they target an otherwise valid
        // storefront route.
        if (segments.Length == 1
            && FixedPaths.TryGetValue("/" + segments[0], out var fixedTarget)
            && !string.Equals(fixedTarget, "/" + segments[0], StringComparison.OrdinalIgnoreCase))
        {
            // For example, ["sitemap"] maps to "/sitemap.xml", so it returns false here and gets
            // redirected. ["search"] maps to itself, so the check moves on and "search" then
            // matches a route prefix.
            return false;
        }

        if (NopRoutePrefixes.Contains(segments[0]))
            return true;

        // Reserved slugs only claim single-segment paths. "/login-help" with a second segment is
        // not affected by them.
        return segments.Length == 1
            && (_seoSettings.ReservedUrlRecordSlugs ?? []).Contains(segments[0], StringComparer.OrdinalIgnoreCase);
    }

    #endregion

    #region Pattern rules

    /// <summary>
    /// Id-based pattern rules, legacy query URLs and fixed paths, applied only when
    /// the exact path match misses.
    /// </summary>
    public virtual async Task<(string TargetUrl, string NopEntityName, int NopEntityId)?> ResolvePatternAsync(
        int storeId,
        string path,
        IQueryCollection query = null)
    {
        // path is expected to be already normalized, as FindAsync passes it, because the regexes
        // are anchored on a leading '/' and FixedPaths keys are lower-case.
        if (string.IsNullOrEmpty(path))
            return null;

        // Primary numeric CMS pages have an id segment even though their slug is
        // not a valid NopCommerce topic record slug.
        var primaryCmsMatch = _primaryCmsPageRegex.Match(path);
        // An unmapped CMS id returns null at once, without trying the excluded-path or later
        // rules.
        if (primaryCmsMatch.Success)
        {
            return await ResolveEntityAsync(
                storeId,
                PrestashopEntityType.CmsPage,
                long.Parse(primaryCmsMatch.Groups[1].Value, CultureInfo.InvariantCulture));
        }

        // Reaching this line means the path was not an id-based CMS page, so other content and
        // admin paths are sent to the store root with no entity attached.
        if (_excludedPathRegex.IsMatch(path))
            return (PrestashopMigrationDefaults.NopRootPath, null, 0);

        // Manufacturer and supplier rules run before the generic category rule, which would
        // otherwise claim "/brands/12-x" as category 12.
        var primaryManufacturerMatch = _primaryManufacturerRegex.Match(path);
        if (primaryManufacturerMatch.Success)
        {
            return await ResolveEntityAsync(
                storeId,
                PrestashopEntityType.Manufacturer,
                long.Parse(primaryManufacturerMatch.Groups[1].Value, CultureInfo.InvariantCulture));
        }

        var primarySupplierMatch = _primarySupplierRegex.Match(path);
        if (primarySupplierMatch.Success)
        {
            var supplier = await ResolveEntityAsync(
                storeId,
                PrestashopEntityType.Supplier,
                long.Parse(primarySupplierMatch.Groups[1].Value, CultureInfo.InvariantCulture));

            // An unmapped supplier still redirects, to the suppliers list, unlike the other id
            // rules, which return null.
            return supplier ?? (await GetSuppliersPathAsync(storeId), null, 0);
        }

        var primaryProductMatch = _primaryProductRegex.Match(path);
        if (primaryProductMatch.Success
            && long.TryParse(primaryProductMatch.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var productId))
        {
            var categoryId = 0;
            // Only the last segment of the category path is used as the handle. For example,
            // "shoes/womens" gives "womens".
            var categoryHandle = primaryProductMatch.Groups[1].Value.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();

            if (!string.IsNullOrEmpty(categoryHandle))
            {
                var category = await GetEntityByHandleAsync(storeId, PrestashopEntityType.Category, categoryHandle);
                // The handle's category is used only if it maps to a store Category entity.
                // Otherwise the product path falls back to the product's own first category.
                categoryId = category?.EntityName == "Category" ? category.EntityId : 0;
            }

            return await ResolveEntityAsync(storeId, PrestashopEntityType.Product, productId, categoryId);
        }

        // A product-shaped path whose id is too long to parse skips the product branch and can
        // still match this category rule.
        var primaryCategoryMatch = _primaryCategoryRegex.Match(path);
        if (primaryCategoryMatch.Success)
        {
            return await ResolveEntityAsync(
                storeId,
                PrestashopEntityType.Category,
                long.Parse(primaryCategoryMatch.Groups[1].Value, CultureInfo.InvariantCulture));
        }

        // Legacy query URLs (index.php?id_product=... or ?controller=...), only when
        // enabled in the settings.
        if ((path == "/index.php" || path == PrestashopMigrationDefaults.NopRootPath) && query is { Count: > 0 })
        {
            var migrationSettings = await _settingService.LoadSettingAsync<PrestashopMigrationSettings>(storeId);
            if (!migrationSettings.RedirectLegacyUrls)
                return null;

            // Parameters are tried in a fixed order: product, category, CMS page, manufacturer,
            // supplier, then controller. The first positive id decides the result, so an unmapped
            // id_product returns null without looking at the others.
            var legacyProductId = QueryId(query, "id_product");
            if (legacyProductId > 0)
                return await ResolveEntityAsync(storeId, PrestashopEntityType.Product, legacyProductId);

            var categoryId = QueryId(query, "id_category");
            if (categoryId > 0)
                return await ResolveEntityAsync(storeId, PrestashopEntityType.Category, categoryId);

            var cmsId = QueryId(query, "id_cms");
            if (cmsId > 0)
                return await ResolveEntityAsync(storeId, PrestashopEntityType.CmsPage, cmsId);

            var manufacturerId = QueryId(query, "id_manufacturer");
            if (manufacturerId > 0)
                return await ResolveEntityAsync(storeId, PrestashopEntityType.Manufacturer, manufacturerId);

            var supplierId = QueryId(query, "id_supplier");
            if (supplierId > 0)
            {
                var supplier = await ResolveEntityAsync(storeId, PrestashopEntityType.Supplier, supplierId);
                return supplier ?? (await GetSuppliersPathAsync(storeId), null, 0);
            }

            // Replace removes every "-lb" occurrence, not only a trailing one, before the lookup,
            // which ignores case.
            var controller = query["controller"].ToString().Replace("-lb", string.Empty).Trim();
            if (!string.IsNullOrEmpty(controller) && LegacyControllers.TryGetValue(controller, out var url))
            {
                var controllerTarget = controller.Equals("supplier", StringComparison.OrdinalIgnoreCase)
                    ? await GetSuppliersPathAsync(storeId)
                    : url;
                return (controllerTarget, null, 0);
            }

            return null;
        }

        // Fixed paths are the last resort, so any id-based or legacy-query rule that matched
        // earlier takes precedence.
        if (FixedPaths.TryGetValue(path, out var fixedTarget))
        {
            var target = path == "/suppliers"
                ? await GetSuppliersPathAsync(storeId)
                : fixedTarget;
            return (target, null, 0);
        }

        return null;
    }

    #endregion

    #region Resolution

    /// <summary>
    /// Resolves a request path redirect. Layers: legacy search URLs, then the migrated
    /// redirect table, then the pattern rules. Paths that belong to Nop are skipped.
    /// Returns null when nothing matches (the request then continues to the Nop 404 page).
    /// </summary>
    public virtual async Task<RedirectMatch> FindAsync(int storeId, string path, IQueryCollection query = null, string originalPath = null)
    {
        // Normalization lower-cases the path, so every comparison below runs against lower-case
        // text.
        var normalized = NormalizePath(path);

        // Legacy search URLs: the term from s (or search_query) goes to the Nop search page.
        if (query != null
            && string.IsNullOrEmpty(query["id_category"].ToString())
            && (normalized == "/search.php"
                || ((normalized == PrestashopMigrationDefaults.NopRootPath
                        || normalized == "/index.php")
                    && string.Equals(query["controller"].ToString(), "search", StringComparison.OrdinalIgnoreCase))))
        {
            // "s" takes precedence and "search_query" is the fallback. If both are blank, the
            // request falls through to the other layers. For example, a bare "/search.php" ends in
            // FixedPaths and goes to "/search".
            var keyword = query["s"].ToString();
            if (string.IsNullOrWhiteSpace(keyword))
                keyword = query["search_query"].ToString();

            if (!string.IsNullOrWhiteSpace(keyword))
            {
                // For example, "/search.php?s=golf%20shoes" becomes
                // "/search-term?searchterm=golf%20shoes". The term is trimmed and escaped again,
                // and no RedirectId is set, so no hit is counted.
                return new RedirectMatch
                {
                    TargetUrl = "/search-term?searchterm=" + Uri.EscapeDataString(keyword.Trim()),
                    Kind = RedirectKind.FixedPage
                };
            }
        }

        // Empty segments are dropped, so "//cart" gives ["cart"]. The root gives an empty array.
        var segments = normalized.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (IsNopRoute(segments))
            return null;

        // One or two segment paths whose first segment is a known slug belong to Nop;
        // a redirect here would silently shadow it.
        if (segments.Length is 1 or 2
            && !segments[^1].EndsWith(".html", StringComparison.Ordinal)
            && !segments[^1].EndsWith(".php", StringComparison.Ordinal)
            && await _urlRecordService.GetBySlugAsync(segments[0]) != null)
        {
            // The ".html" and ".php" checks keep legacy file-style paths eligible even when their
            // first segment happens to equal an existing slug.
            return null;
        }

        var redirects = await GetStoreRedirectsAsync(storeId);

        // Falls back to the path as originally requested when it differs.
        var original = string.IsNullOrEmpty(originalPath) ? normalized : NormalizePath(originalPath);
        // The normalized path is tried first. The original path is hashed only when it normalizes
        // to something different, for example before the caller stripped a language prefix.
        if (redirects.TryGetValue(GetPathHash(storeId, normalized), out var row)
            || (!string.Equals(original, normalized, StringComparison.Ordinal)
                && redirects.TryGetValue(GetPathHash(storeId, original), out row)))
        {
            var targetUrl = row.TargetUrl;

            // Entity pages follow merchant-side slug changes; fixed targets keep
            // the stored value (they already carry their final slug).
            if (row.NopEntityId > 0 && !string.IsNullOrEmpty(row.NopEntityName))
            {
                // The live path replaces the stored target. If the entity no longer resolves, the
                // stored target is used instead.
                targetUrl = await GetEntityPathAsync(row.NopEntityName, row.NopEntityId) ?? row.TargetUrl;
            }

            // A table hit with an empty target returns null and does not fall through to the
            // pattern rules.
            return string.IsNullOrEmpty(targetUrl)
                ? null
                : new RedirectMatch
                {
                    RedirectId = row.Id,
                    TargetUrl = targetUrl,
                    StatusCode = row.StatusCode,
                    Kind = (RedirectKind)row.KindId
                };
        }

        var pattern = await ResolvePatternAsync(storeId, normalized, query);

        // The pattern's entity name and id are discarded. These matches carry no RedirectId, so
        // IncrementHitAsync ignores them, and StatusCode keeps its default.
        return pattern.HasValue ? new RedirectMatch { TargetUrl = pattern.Value.TargetUrl, Kind = RedirectKind.Manual } : null;
    }

    /// <summary>
    /// Builds the final Location URL: path rules (absolute/relative), the language
    /// prefix, and the request query string (minus the dropped query keys).
    /// </summary>
    public static string BuildTargetUrl(RedirectMatch match, string languagePrefix, QueryString queryString, bool preserveQueryString)
    {
        var target = (match.TargetUrl ?? string.Empty).Trim();

        // Rooted paths are excluded explicitly because "/x" can parse as an absolute file URI.
        // Only http and https targets count as absolute.
        var isAbsolute = Uri.TryCreate(target, UriKind.Absolute, out var absolute)
            && !target.StartsWith('/') && !target.StartsWith('\\')
            && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps);

        // Leading slashes and backslashes are stripped before the root path is added, so a target
        // like "\\evil" cannot form a protocol-relative URL.
        if (!isAbsolute)
            target = PrestashopMigrationDefaults.NopRootPath + target.TrimStart('/', '\\');

        // Relative matches redirect to the same-language page.
        if (!isAbsolute && !string.IsNullOrEmpty(languagePrefix))
        {
            // The prefix comes in front of the rooted target, so prefix "/de" and target "/shoes"
            // give the prefix followed by the root path and "shoes". Absolute targets never get a
            // prefix.
            target = languagePrefix + target;
        }

        if (!preserveQueryString || !queryString.HasValue)
            return target;

        // Keys in DroppedQueryKeys are compared without regard to case and removed from the
        // request query before merging.
        var filtered = QueryHelpers.ParseQuery(queryString.Value)
            .Where(parameter => !PrestashopMigrationDefaults.DroppedQueryKeys.Contains(parameter.Key, StringComparer.OrdinalIgnoreCase))
            .ToList();

        if (!filtered.Any())
            return target;

        var queryIndex = target.IndexOf('?');
        var existing = queryIndex >= 0
            ? QueryHelpers.ParseQuery(target[queryIndex..])
            : new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>();
        var pathPart = queryIndex >= 0 ? target[..queryIndex] : target;

        // Parameters already in the target win. For example, a target
        // "/search-term?searchterm=golf" with request "?searchterm=x&page=2" keeps searchterm=golf
        // and adds page=2, provided neither key is dropped. Repeated request values are joined
        // with commas by StringValues.ToString.
        var merged = existing.ToDictionary(item => item.Key, item => item.Value.ToString(), StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in filtered.Where(parameter => !merged.ContainsKey(parameter.Key)))
            merged[parameter.Key] = parameter.Value.ToString();

        return QueryHelpers.AddQueryString(pathPart, merged);
    }

    /// <summary>
    /// Increments the persisted hit counter through a small in-memory buffer (one
    /// UPDATE per 10 seconds per redirect instead of per request).
    /// </summary>
    public virtual async Task IncrementHitAsync(RedirectMatch match)
    {
        // Only table matches have a positive RedirectId, so pattern and search matches never touch
        // the database here.
        if (match?.RedirectId is not > 0)
            return;

        var id = match.RedirectId;
        var now = DateTime.UtcNow;

        // The first hit ever starts with Flushed at DateTime.MinValue, so it is written at once
        // with count 1. Later hits within 10 seconds only increase the buffered count.
        var state = _hitBuffer.AddOrUpdate(
            id,
            _ => (1, DateTime.MinValue),
            (_, current) => (current.Count + 1, current.Flushed));

        if (now - state.Flushed < TimeSpan.FromSeconds(10))
            return;

        // The buffer is reset before the database write, so hits that arrive during the write
        // start a new window. Counts still buffered are written only when a later hit arrives
        // after the window.
        _hitBuffer[id] = (0, now);

        var redirect = await _redirectRepository.GetByIdAsync(id);
        // If the row has been deleted, the buffered count already taken from the buffer is simply
        // dropped.
        if (redirect is null)
            return;

        redirect.HitCount += state.Count;
        redirect.LastHitUtc = now;
        await _redirectRepository.UpdateAsync(redirect);
    }

    #endregion

    #region Maintenance

    /// <summary>
    /// Inserts or updates the redirect of a source path. Existing rows are kept when
    /// overwriting is off or when they were not created by a migration run.
    /// </summary>
    public virtual async Task<(MigrationRedirect Redirect, bool Created)> UpsertAsync(
        int storeId,
        string sourcePath,
        string targetUrl,
        RedirectKind kind,
        string nopEntityName,
        int nopEntityId,
        int statusCode,
        int runId,
        bool overwrite = true)
    {
        // The same normalization and hashing as FindAsync are used, so the row found or created
        // here is the one lookups will hit.
        var normalized = NormalizePath(sourcePath);
        var hash = GetPathHash(storeId, normalized);

        var redirect = await _redirectRepository.Table
            .FirstOrDefaultAsync(item => item.StoreId == storeId && item.SourcePathHash == hash);

        if (redirect != null && !overwrite)
            return (redirect, false);

        // Rows with RunId 0 were not created by a migration run, so they are never overwritten,
        // even when overwrite is true.
        if (redirect != null && redirect.RunId == 0)
            return (redirect, false);

        var created = redirect == null;
        if (redirect == null)
        {
            // SourcePath and IsActive are set only when the row is created. Updating an existing
            // row leaves its activation state as it was.
            redirect = new MigrationRedirect
            {
                StoreId = storeId,
                SourcePath = normalized,
                SourcePathHash = hash,
                IsActive = true,
                CreatedOnUtc = DateTime.UtcNow
            };
        }

        // A blank target becomes "/" so a row never has an empty target. Longer values are
        // truncated to 2000 characters.
        redirect.TargetUrl = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(targetUrl) ? "/" : targetUrl.Trim(), 2000);
        redirect.Kind = kind;
        // The entity name is stored only with a positive id, which keeps FindAsync's live slug
        // lookup off rows without an entity.
        redirect.NopEntityName = nopEntityId > 0 ? nopEntityName : null;
        redirect.NopEntityId = nopEntityId;
        // Any status code other than 301 or 302 is stored as 0. No cache clearing happens here, so
        // a batch of upserts needs a ClearCacheAsync call afterwards to be seen by lookups.
        redirect.StatusCode = statusCode is StatusCodes.Status301MovedPermanently or StatusCodes.Status302Found ? statusCode : 0;
        redirect.RunId = runId;

        if (created)
            await _redirectRepository.InsertAsync(redirect);
        else
            await _redirectRepository.UpdateAsync(redirect);

        return (redirect, created);
    }

    public virtual async Task<MigrationRedirect> GetByIdAsync(int id)
    {
        return await _redirectRepository.GetByIdAsync(id);
    }

    public virtual async Task InsertAsync(MigrationRedirect redirect)
    {
        // The path is normalized and rehashed on every insert, so a hand-entered path such as
        // "/Foo/" is stored as "/foo" with a matching hash. The cache is cleared afterwards so
        // FindAsync sees the row.
        redirect.SourcePath = NormalizePath(redirect.SourcePath);
        redirect.SourcePathHash = GetPathHash(redirect.StoreId, redirect.SourcePath);

        await _redirectRepository.InsertAsync(redirect);
        await ClearCacheAsync();
    }

    public virtual async Task UpdateAsync(MigrationRedirect redirect)
    {
        // The hash is recomputed from the possibly edited path and store id. Without this, a
        // changed path would keep matching under its old hash.
        redirect.SourcePath = NormalizePath(redirect.SourcePath);
        redirect.SourcePathHash = GetPathHash(redirect.StoreId, redirect.SourcePath);

        await _redirectRepository.UpdateAsync(redirect);
        await ClearCacheAsync();
    }

    /// <summary>
    /// Pass the id of the row being edited as exceptId so it does not conflict with itself, or 0
    /// when creating a new row.
    /// </summary>
    public virtual async Task<bool> PathExistsAsync(int storeId, string sourcePath, int exceptId)
    {
        var hash = GetPathHash(storeId, NormalizePath(sourcePath));

        return await _redirectRepository.Table.AnyAsync(redirect =>
            redirect.StoreId == storeId && redirect.SourcePathHash == hash && redirect.Id != exceptId);
    }

    public virtual async Task DeleteAsync(int[] ids)
    {
        // Deleting in chunks keeps each IN list at SqlInChunk ids at most. An empty array deletes
        // nothing but still clears the cache.
        foreach (var chunk in ids.Chunk(PrestashopMigrationDefaults.SqlInChunk))
        {
            await _redirectRepository.DeleteAsync(redirect => chunk.Contains(redirect.Id));
        }

        await ClearCacheAsync();
    }

    /// <summary>Deletes the redirects a migration run created, or every migrated row
    /// of the store when the run id is unknown, so re-running is idempotent.</summary>
    public virtual async Task<int> DeleteByRunAsync(int runId, int storeId)
    {
        // With a positive run id, only that run's rows are deleted and storeId is not used.
        // Otherwise every run-created row of the store goes, and rows with RunId 0 always survive.
        var deleted = runId > 0
            ? await _redirectRepository.DeleteAsync(redirect => redirect.RunId == runId)
            : await _redirectRepository.DeleteAsync(redirect => redirect.StoreId == storeId && redirect.RunId > 0);

        await ClearCacheAsync();

        return deleted;
    }

    public virtual async Task<IPagedList<MigrationRedirect>> SearchAsync(
        int? storeId = null,
        int? kindId = null,
        int? runId = null,
        string searchText = null,
        int pageIndex = 0,
        int pageSize = int.MaxValue)
    {
        // Every filter is optional, and with none given all stores, kinds and runs are returned.
        var query = _redirectRepository.Table;

        if (storeId.HasValue)
            query = query.Where(redirect => redirect.StoreId == storeId.Value);

        if (kindId.HasValue)
            query = query.Where(redirect => redirect.KindId == kindId.Value);

        if (runId.HasValue)
            query = query.Where(redirect => redirect.RunId == runId.Value);

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // The search text is lower-cased because stored source paths are lower-case after
            // NormalizePath.
            var text = searchText.Trim().ToLowerInvariant();
            query = query.Where(redirect => redirect.SourcePath.Contains(text) || redirect.TargetUrl.Contains(text));
        }

        // The list is sorted by source path. The default page size returns all matching rows on
        // one page.
        return await query.OrderBy(redirect => redirect.SourcePath).ToPagedListAsync(pageIndex, pageSize, false);
    }

    /// <summary>
    /// Re-resolves entity targets after slugs/URL structure change in nopCommerce.
    /// </summary>
    public virtual async Task<int> RefreshTargetsAsync(int? storeId)
    {
        // Counts only rows whose target actually changed.
        var updated = 0;
        var afterId = 0;

        while (true)
        {
            // Keyset paging on Id, rather than skipping rows, keeps the batches stable while rows
            // are updated in the loop. Only rows with an entity id are revisited.
            var query = _redirectRepository.Table.Where(redirect => redirect.Id > afterId && redirect.NopEntityId > 0);
            if (storeId.HasValue)
                query = query.Where(redirect => redirect.StoreId == storeId.Value);

            var page = await query.OrderBy(redirect => redirect.Id).Take(PrestashopMigrationDefaults.SqlInChunk).ToListAsync();
            if (!page.Any())
                break;

            foreach (var redirect in page)
            {
                // Category URL structure resolves product slugs against the active category slug.
                var fresh = await GetEntityPathAsync(redirect.NopEntityName, redirect.NopEntityId);
                // If an entity no longer resolves to a path, the row keeps its old target instead
                // of being cleared.
                if (!string.IsNullOrEmpty(fresh) && !string.Equals(fresh, redirect.TargetUrl, StringComparison.Ordinal))
                {
                    redirect.TargetUrl = CommonHelper.EnsureMaximumLength(fresh, 2000);
                    await _redirectRepository.UpdateAsync(redirect);
                    updated++;
                }
            }

            // The next batch starts after the highest id of this batch. The loop ends when a query
            // returns no rows.
            afterId = page[^1].Id;
        }

        // The cache is cleared once at the end, so lookups see the refreshed targets only after
        // the whole pass.
        await ClearCacheAsync();

        return updated;
    }

    public virtual async Task ClearCacheAsync()
    {
        // Removes every cache entry under the redirect prefix, for all stores at once.
        await _staticCacheManager.RemoveByPrefixAsync(PrestashopMigrationDefaults.RedirectCachePrefix);
    }

    #endregion
}
