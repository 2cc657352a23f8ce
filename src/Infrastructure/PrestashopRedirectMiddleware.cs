using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Infrastructure;

/// <summary>
/// Serves migration redirects (Prestashop legacy URLs and sub-URL overrides) with HTTP status
/// codes. Unlike the standard redirect-link feature (302), a non-canonical hit is answered with
/// 301 by default, which is what SEO needs to transfer the old URL's link equity. The IStartup
/// runs with order 101, before MVC; candidate GET/HEAD paths outside the reserved first segments
/// are looked up in the redirect service.
/// Every failure path - including "no match" and resolver exceptions - falls through to the normal
/// pipeline, so a broken plugin can never take the live site down with it.
/// </summary>
public class PrestashopRedirectMiddleware
{
    //paths that belong to admin/REST consumers, static-asset serving, the plugin's own
    //endpoints, or are universally not cataloue URLs - never a redirect candidate (case-insensitive)
    private static readonly HashSet<string> _reservedFirstSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        //the plugin's own endpoints run before MVC routing, so their base segment is reserved
        PrestashopMigrationDefaults.RouteBasePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries)[0],

        "api", "common", "dashboard", "dashboard-uri", "dashboard-uri-preview",

        "app", "assets", "bundles", "css", "img", "images", "js", "lang", "mails",
        "modules", "themes", "translations", "var",

        "ps_eventbus", "favicon.ico", "robots.txt", "sitemap.xml", "jsonld", "sje",

        "rss", "atom",

        //nopCommerce system path (a source path could shadow it)
        "blog"
    };

    private readonly RequestDelegate _next;

    public PrestashopRedirectMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // not installed / not a redirect candidate - pass straight through (zero added cost)
        if (!DataSettingsManager.IsDatabaseInstalled() || !IsCandidate(context.Request))
        {
            await _next(context);
            return;
        }

        // every failure path falls through to the normal pipeline
        string url = null;
        int statusCode = StatusCodes.Status301MovedPermanently;
        try
        {
            (url, statusCode, var match, var redirectService) = await FindRedirectAsync(context);
            if (url is not null)
                await redirectService.IncrementHitAsync(match);
        }
        catch (Exception exception)
        {
            url = null;
            try
            {
                var logger = context.RequestServices.GetService<ILogger>();
                if (logger is not null)
                    await logger.ErrorAsync(
                        $"{PrestashopMigrationDefaults.SystemName}: redirect lookup failed for '{context.Request.Path}' - {exception.Message}",
                        exception);
            }
            catch
            {
                //nothing to do
            }
        }

        if (url is null || context.Response.HasStarted)
        {
            await _next(context);
            return;
        }

        context.Response.StatusCode = statusCode;
        context.Response.Headers.Location = ToAsciiUrl(url);
        context.Response.Headers.CacheControl = statusCode == StatusCodes.Status301MovedPermanently
            ? "public,max-age=86400"
            : "no-store";
    }

    /// <summary>
    /// Gets whether the request is a redirect candidate: GET/HEAD and either the Prestashop
    /// over-URLed product URL (the root path carrying a legacy product parameter) or a catalogue-looking
    /// path that is not under a reserved first segment.
    /// </summary>
    protected static bool IsCandidate(HttpRequest request)
    {
        if (!HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method))
            return false;

        var path = request.Path.Value;
        if (string.IsNullOrEmpty(path) || path.Length > 2000)
            return false;

        //over-URLed Prestashop product URLs: ?id_product=N&id_product_attribute=M (+extras)
        if (path == "/")
        {
            return request.Query.Keys.Any(key => PrestashopMigrationDefaults.LegacyControllerParameters
                .Contains(key, StringComparer.OrdinalIgnoreCase));
        }

        //the first URL segment decides reserved vs catalogue (a language prefix 'en' is not reserved)
        var firstSegment = path.TrimStart('/').Split('/')[0];
        if (_reservedFirstSegments.Contains(firstSegment))
            return false;

        //static-asset extensions are never catalogue pages (Prestashop's own .php entry points are)
        var lastSegment = path.TrimEnd('/').Split('/')[^1];
        return !lastSegment.Contains('.')
            || lastSegment.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
            || lastSegment.EndsWith(".php", StringComparison.OrdinalIgnoreCase)
            || string.Equals(lastSegment, ".well-known", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves the redirect target for the request: store language prefix handling, the lookup
    /// service call, and target-URL assembly (prefix + generated path + preserved query string).
    /// Returns a null URL when the request must fall through to the normal pipeline.
    /// </summary>
    protected static async Task<(string Url, int StatusCode, RedirectMatch Match, MigrationRedirectService Service)> FindRedirectAsync(HttpContext context)
    {
        var services = context.RequestServices;
        var store = await services.GetRequiredService<IStoreContext>().GetCurrentStoreAsync();
        var storeId = store?.Id ?? 0;
        var settings = await services.GetRequiredService<ISettingService>()
            .LoadSettingAsync<PrestashopMigrationSettings>(storeId);

        if (!settings.RedirectsEnabled)
            return (null, 0, null, null);

        var redirectService = services.GetRequiredService<MigrationRedirectService>();
        var (prefix, lookupPath) = await redirectService.SplitLanguagePrefixAsync(context.Request.Path.Value, storeId);
        var match = await redirectService.FindAsync(storeId, lookupPath, context.Request.Query, context.Request.Path.Value);
        if (match is null || string.IsNullOrWhiteSpace(match.TargetUrl))
            return (null, 0, null, null);

        //relative source, relative or absolute target
        var url = MigrationRedirectService.BuildTargetUrl(match, prefix, context.Request.QueryString, settings.RedirectPreserveQueryString);

        //never emit a redirect to the identical URL (would loop forever)
        var targetPath = url.Split('?')[0];
        var targetQuery = url.Contains('?') ? url[url.IndexOf('?')..] : string.Empty;
        if (string.Equals(MigrationRedirectService.NormalizePath(targetPath),
                MigrationRedirectService.NormalizePath(context.Request.Path.Value), StringComparison.OrdinalIgnoreCase)
            && string.Equals(targetQuery, context.Request.QueryString.Value ?? string.Empty, StringComparison.Ordinal)
            && url.StartsWith('/'))
        {
            return (null, 0, null, null);
        }

        //a root-relative target on a path-based store must include the PathBase
        if (url.StartsWith('/') && !url.StartsWith("//", StringComparison.Ordinal))
        {
            var pathBase = context.Request.PathBase;
            if (pathBase.HasValue)
                url = pathBase.Value.TrimEnd('/') + url;
        }

        //the rule's own status wins when it is a redirect status (map entries carry 301/302);
        //otherwise the store-level default from the settings
        var statusCode = match.StatusCode is StatusCodes.Status301MovedPermanently
            or StatusCodes.Status302Found
            ? match.StatusCode
            : settings.RedirectStatusCode == StatusCodes.Status302Found
                ? StatusCodes.Status302Found
                : StatusCodes.Status301MovedPermanently;

        return (url, statusCode, match, redirectService);
    }

    /// <summary>
    /// Converts the redirect URL to an ASCII-safe form for the Location header: the generated
    /// bilingual path segments are already ASCII, but stored URLs may carry characters that are
    /// not valid in a header value. Plain ASCII URLs are returned unchanged.
    /// </summary>
    protected static string ToAsciiUrl(string url)
    {
        if (url.All(c => c > 0x20 && c < 0x7F))
            return url;

        var builder = new System.Text.StringBuilder(url.Length * 2);
        Span<byte> buffer = stackalloc byte[4];
        foreach (var rune in url.EnumerateRunes())
        {
            if (rune.Value is > 0x20 and < 0x7F)
            {
                builder.Append((char)rune.Value);
            }
            else
            {
                var written = rune.EncodeToUtf8(buffer);
                for (var i = 0; i < written; i++)
                    builder.Append('%').Append(buffer[i].ToString("X2"));
            }
        }

        return builder.ToString();
    }
}
