/*
 * Wraps GET access to a PrestaShop Webservice store: BuildUrl assembles the endpoint and query,
 * GetAuthorizationHeader or a ws_key parameter carries the key, and SendAsync follows redirects by
 * hand. GetJsonAsync drives each attempt with its own timeout, masks the key in the body,
 * classifies the result through ParseBody and DescribeError, and loops with backoff on retryable
 * failures. GetDataAsync turns a failed result into a PrestashopApiException. GetRootXmlAsync
 * makes a single XML request to the API root and extracts the resource list. Masking helpers keep
 * the key out of URLs, bodies and debug log lines.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Logger;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;

/// <summary>
/// HTTP client for the PrestaShop Webservice API. Data requests use
/// <c>output_format=JSON</c>; the API root is read as XML.
/// </summary>
public class PrestashopWebserviceClient
{
    #region Fields
    /// <summary>
    /// Debug output goes through this logger only when settings.showDebugInfo is set.
    /// </summary>
    protected readonly ZENDATRALogger _zendatraLogger;
    /// <summary>
    /// Shared for every request; the constructor changes its timeout and default headers, so the
    /// instance is configured here rather than per call.
    /// </summary>
    protected readonly HttpClient _httpClient;
    #endregion

    #region Constructor
    /// <summary>
    /// Creates the client.
    /// </summary>
    public PrestashopWebserviceClient(ZENDATRALogger zendatraLogger, HttpClient httpClient)
    {
        // The client-wide timeout is switched off because each call sets its own limit with a
        // linked CancellationTokenSource; a finite value here would cut requests off regardless of
        // the configured Request Timeout.
        httpClient.Timeout = Timeout.InfiniteTimeSpan;
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(PrestashopMigrationDefaults.UserAgent);
        // JSON is preferred and XML accepted at quality 0.9, because the API root answers in XML
        // while data requests ask for JSON.
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml", 0.9));
        _zendatraLogger = zendatraLogger;
        _httpClient = httpClient;
    }
    #endregion

    #region Utilities
    /// <summary>
    /// Backoff is 2^min(attempt, 5) seconds, so attempt 1 waits 2 s, attempt 3 waits 8 s and
    /// anything from 5 on waits 32 s. A positive Retry-After delta, or a Retry-After date still in
    /// the future, replaces that value, and the result is capped at MaxRetryWaitSeconds.
    /// </summary>
    protected static TimeSpan GetRetryDelay(HttpResponseMessage? response, int attempt)
    {
        var retryAfter = response?.Headers.RetryAfter;
        var delay = TimeSpan.FromSeconds(Math.Pow(2, Math.Min(attempt, 5)));
        if (retryAfter?.Delta is { } delta && delta > TimeSpan.Zero)
            delay = delta;
        else if (retryAfter?.Date is { } date && date > DateTimeOffset.UtcNow)
            delay = date - DateTimeOffset.UtcNow;

        return TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds, PrestashopMigrationDefaults.MaxRetryWaitSeconds));
    }

    /// <summary>
    /// Zero or negative selects the default; any other value is clamped to 30–600 seconds, so 10
    /// becomes 30 and 900 becomes 600.
    /// </summary>
    protected static TimeSpan GetTimeout(PrestashopMigrationSettings settings)
    {
        var seconds = settings.RequestTimeoutSeconds <= 0
            ? PrestashopMigrationDefaults.DefaultRequestTimeoutSeconds
            : Math.Clamp(settings.RequestTimeoutSeconds, 30, 600);

        return TimeSpan.FromSeconds(seconds);
    }

    /// <summary>
    /// Detects and parses PrestaShop's XML error body.
    /// </summary>
    public static bool TryParseXmlErrors(PsResponse response) => ParseXmlErrors(response);

    /// <summary>
    /// Returns true whenever the root element is named prestashop, even if it holds no errors
    /// element; each errors element found anywhere below adds one PsError. A code that is not an
    /// integer leaves Code null, and a body that is not well-formed XML returns false without
    /// touching Errors.
    /// </summary>
    protected static bool ParseXmlErrors(PsResponse response)
    {
        try
        {
            var document = XDocument.Parse(response.Body.Trim());
            if (!string.Equals(document.Root?.Name.LocalName, "prestashop", StringComparison.OrdinalIgnoreCase))
                return false;

            foreach (var errors in document.Descendants().Where(element => element.Name.LocalName == "errors"))
            {
                var code = errors.Elements().FirstOrDefault(element => element.Name.LocalName == "code")?.Value;
                response.Errors.Add(new PsError
                {
                    Code = int.TryParse(code?.Trim(), out var value) ? value : null,
                    Message = errors.Elements().FirstOrDefault(element => element.Name.LocalName == "message")?.Value?.Trim()
                });
            }

            return true;
        }
        catch (XmlException)
        {
            return false;
        }
    }

    /// <summary>
    /// Fills Root, IsJson, Errors, Error and Warning from an already masked Body; status handling
    /// is left to the caller.
    /// </summary>
    protected static void ParseBody(PsResponse response)
    {
        var body = response.Body?.Trim();
        // Empty bodies and empty JSON collections count as valid JSON with no root, so a
        // successful status still reads as success with nothing in it.
        if (string.IsNullOrEmpty(body) || body == "[]" || body == "{}")
        {
            response.Root = default;
            response.IsJson = true;
            return;
        }

        // A PrestaShop XML document is not JSON; if it carries no errors element, the status and
        // up to 300 characters of the body become the error text so the caller still has a
        // message.
        if (body.StartsWith('<') && ParseXmlErrors(response))
        {
            response.IsJson = false;
            if (!response.Errors.Any())
                response.Error = $"{response.Url}: HTTP {response.StatusCode}: {Truncate(body, 300)}";
            return;
        }

        JsonElement root = default;
        var isJson = false;
        // Bodies starting with '<' skip the JSON attempt, so XML that is not a PrestaShop document
        // goes straight to the prefix search below.
        if (!body.StartsWith('<'))
        {
            try
            {
                root = PrestashopJson.Parse(body);
                isJson = true;
            }
            catch (JsonException)
            {
                isJson = false;
            }
        }
        if (!isJson)
        {
            // Looks for JSON after leading noise such as warnings printed before the payload: the
            // first '{' is tried, then the first '['. For "Notice: x{"a":1}" the index is 9 and
            // the parse starts there.
            var braceIndex = body.IndexOf('{', StringComparison.Ordinal);
            if (braceIndex < 0)
                braceIndex = body.IndexOf('[', StringComparison.Ordinal);

            try
            {
                // Index 0 is treated like no match because a body starting with the bracket
                // already failed the full parse above.
                root = braceIndex > 0 ? PrestashopJson.Parse(body[braceIndex..]) : default;
            }
            catch (JsonException)
            {
                root = default;
            }

            if (root.ValueKind == JsonValueKind.Undefined)
            {
                response.IsJson = false;
                response.Error = $"{response.Url}: HTTP {response.StatusCode}: {Truncate(body, 300)}";
                return;
            }

            // The skipped prefix is kept as a warning so it shows up in debug logs without failing
            // the request.
            response.Warning = $"Ignored non-JSON prefix: {Truncate(body[..braceIndex], 300)}";
        }

        response.IsJson = true;
        // A top-level array is accepted as JSON but stored as no root.
        if (root.ValueKind == JsonValueKind.Array)
        {
            response.Root = default;
            return;
        }
        response.Root = root;
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("errors", out var errors))
        {
            // errors may be an array or a single value; both become a list so one loop handles
            // them. String entries carry only a message, and objects supply code and message
            // fields.
            var entries = errors.ValueKind == JsonValueKind.Array
                ? errors.EnumerateArray().ToList()
                : [errors];
            foreach (var error in entries)
            {
                if (error.ValueKind == JsonValueKind.String)
                    response.Errors.Add(new PsError { Message = error.GetString() });
                else
                    response.Errors.Add(new PsError
                    {
                        Code = PrestashopJson.Int(error, "code"),
                        Message = PrestashopJson.Str(error, "message")
                    });
            }
        }
    }

    /// <summary>
    /// Skips the logger entirely unless debug output is enabled.
    /// </summary>
    protected async Task LogMessageAsync(PrestashopMigrationSettings settings, string message)
    {
        if (settings.showDebugInfo)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Sends a GET request. HttpClient auto-redirects remain disabled so the
    /// Authorization header can only reach the configured store host, and never
    /// leaves HTTPS for plain HTTP.
    /// </summary>
    protected async Task<(HttpResponseMessage? Response, string? Error)> SendAsync(
        string url, string? authorization, CancellationToken cancellationToken)
    {
        // Redirects are followed here, one request per hop, so that each target can be checked
        // before the Authorization header is sent again.
        var current = new Uri(url);
        for (var hop = 0; ; hop++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, current);
            if (authorization is not null)
                request.Headers.TryAddWithoutValidation("Authorization", authorization);

            var response = await _httpClient.SendAsync(request, cancellationToken);
            var status = (int)response.StatusCode;
            // Any non-3xx status, or a 3xx without Location, is returned to the caller as is; the
            // caller then owns and disposes the response.
            if (status < 300 || status >= 400 || response.Headers.Location is null)
                return (response, null);

            // A relative Location is resolved against the URL that produced it.
            var target = response.Headers.Location.IsAbsoluteUri
                ? response.Headers.Location
                : new Uri(current, response.Headers.Location);
            // The redirect response is disposed before the next hop, or before refusing, since
            // nothing reads its body.
            response.Dispose();
            // A redirect is refused when it changes host, moves from HTTPS to another scheme, or
            // arrives after MaxRedirects hops have already been followed. With MaxRedirects 3,
            // hops 0–2 are followed and the redirect received at hop 3 is refused. Only scheme and
            // authority appear in the message.
            if (!string.Equals(target.Host, current.Host, StringComparison.OrdinalIgnoreCase) ||
                (current.Scheme == Uri.UriSchemeHttps && target.Scheme != Uri.UriSchemeHttps) ||
                hop >= PrestashopMigrationDefaults.MaxRedirects)
                return (null, $"Refusing redirect from {current.GetLeftPart(UriPartial.Authority)} to {target.GetLeftPart(UriPartial.Authority)} (HTTP {status}).");

            current = target;
        }
    }

    /// <summary>
    /// Removes the API key from response bodies before debug logging and
    /// messages can expose it.
    /// </summary>
    protected static string MaskBody(PrestashopMigrationSettings settings, string body)
    {
        // Both the raw key and its URL-escaped form are replaced, because the store may echo
        // either one, for example inside links that carry ws_key.
        if (string.IsNullOrEmpty(body) || string.IsNullOrWhiteSpace(settings.WebserviceKey))
            return body;

        var key = settings.WebserviceKey.Trim();
        return body
            .Replace(key, MaskKey(key), StringComparison.Ordinal)
            .Replace(Uri.EscapeDataString(key), MaskKey(key), StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks run in a fixed order: a disabled webservice first, then forbidden, unauthorized, and
    /// 404 with error code 999, falling back to the plain status. Error code 132 under forbidden
    /// keeps only status and message, with no resource name. A status of 0 means no HTTP response,
    /// so only the message is returned.
    /// </summary>
    protected static string DescribeError(PrestashopMigrationSettings settings, PsResponse response, string resource)
    {
        var message = response.ErrorMessage;
        if (response.IsDisabled)
            return $"Webservice is disabled: {message}";

        if (response.IsForbidden)
        {
            if (response.PsErrorCode == 132)
                return $"HTTP {response.StatusCode}: {message}";

            return $"Resource '{resource}' was denied (HTTP {response.StatusCode}: {message}).";
        }

        if (response.IsUnauthorized)
            return $"Authentication failed: {message} Use the full Webservice Key and verify it has GET permission.";

        if (response.StatusCode == (int)HttpStatusCode.NotFound && response.PsErrorCode == 999)
            return $"Shop {settings.ShopId} was not found. Check Shop ID, or leave it empty to let Migration Toolkit use the API default shop. ({message})";

        return response.StatusCode > 0 ? $"HTTP {response.StatusCode}: {message}" : message!;
    }

    /// <summary>
    /// Produces the uppercase hex SHA-256 of the UTF-8 text; null hashes like an empty string.
    /// </summary>
    public static string GetHash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty)));

    /// <summary>
    /// Text longer than the limit keeps its first maxLength characters plus a marker with the full
    /// length: a 500-character body with a limit of 300 keeps 300 characters followed by
    /// "[truncated 500 chars]".
    /// </summary>
    public static string Truncate(string text, int maxLength) =>
        string.IsNullOrEmpty(text) || text.Length <= maxLength
            ? text
            : $"{text[..maxLength]}{Environment.NewLine}... [truncated {text.Length} chars]";

    /// <summary>
    /// Masks the middle of the key: it is a credential and must not end up in
    /// logs or on screen.
    /// </summary>
    public static string MaskKey(string key)
    {
        if (string.IsNullOrEmpty(key))
            return string.Empty;

        // Keys longer than eight characters show only their last four, so a 12-character key
        // becomes "****" plus its final four characters; shorter keys show nothing of the key.
        return key.Length > 8 ? $"****{key[^4..]}" : "****";
    }

    /// <summary>
    /// Returns null when the key goes in the query string or is blank; SendAsync then sends no
    /// Authorization header.
    /// </summary>
    public static string? GetAuthorizationHeader(PrestashopMigrationSettings settings)
    {
        if (settings.UseKeyInQueryString || string.IsNullOrWhiteSpace(settings.WebserviceKey))
            return null;

        // Basic authentication with the trimmed key as user name and an empty password.
        return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.WebserviceKey.Trim() + ":"));
    }

    /// <summary>
    /// Query parts are always joined in this order: output_format, the caller's query with leading
    /// '?' or '&amp;' removed, id_shop, then ws_key. Path "products", query "?display=full" and
    /// ShopId 2 give the store URL plus ApiPath and
    /// "/products?output_format=JSON&amp;display=full&amp;id_shop=2".
    /// </summary>
    public static string BuildUrl(PrestashopMigrationSettings settings, string path, string? query, bool json = true, bool withShop = true)
    {
        var url = new StringBuilder(MigrationSettingsService.NormalizeStoreUrl(settings.StoreUrl));
        url.Append(PrestashopMigrationDefaults.ApiPath).Append('/');
        url.Append(path ?? string.Empty);

        var parts = new List<string>();
        if (json)
            parts.Add("output_format=JSON");
        if (!string.IsNullOrEmpty(query))
            parts.Add(query.TrimStart('?', '&'));
        if (withShop && settings.ShopId > 0)
            parts.Add($"id_shop={settings.ShopId}");
        if (settings.UseKeyInQueryString && !string.IsNullOrWhiteSpace(settings.WebserviceKey))
            parts.Add("ws_key=" + Uri.EscapeDataString(settings.WebserviceKey.Trim()));

        if (parts.Any())
            url.Append('?').Append(string.Join('&', parts));

        return url.ToString();
    }

    /// <summary>
    /// Only the escaped form is replaced, since BuildUrl always writes the key escaped.
    /// </summary>
    public static string MaskUrl(PrestashopMigrationSettings settings, string url)
    {
        if (string.IsNullOrEmpty(url) || string.IsNullOrWhiteSpace(settings.WebserviceKey))
            return url;

        return url.Replace(Uri.EscapeDataString(settings.WebserviceKey.Trim()), MaskKey(settings.WebserviceKey.Trim()), StringComparison.Ordinal);
    }
    #endregion

    #region Methods

    /// <summary>
    /// Sends an authenticated GET request and classifies the outcome. Retries with exponential
    /// backoff on timeouts, connection errors, HTTP 429 and HTTP 5xx; 401/403/404 are never retried.
    /// Responses are parsed as JSON.
    /// </summary>
    public virtual async Task<PsResponse> GetJsonAsync(
        PrestashopMigrationSettings settings, string resource, string? query,
        CancellationToken cancellationToken)
    {
        // Missing configuration is returned as a failed response instead of thrown, with no
        // request sent.
        if (string.IsNullOrEmpty(MigrationSettingsService.NormalizeStoreUrl(settings.StoreUrl)))
            return new PsResponse { Error = "StoreUrl is empty." };

        if (string.IsNullOrWhiteSpace(settings.WebserviceKey))
            return new PsResponse { Error = "WebserviceKey is empty. Configure the plugin first." };

        // URL, masked URL and header are built once and reused by every attempt.
        var url = BuildUrl(settings, resource, query);
        var maskedUrl = MaskUrl(settings, url);
        var authorization = GetAuthorizationHeader(settings);
        // Counts only retryable failures, which are timeouts, connection errors, HTTP 429 and 5xx;
        // it limits the loop to MaxAttemptsPerRequest attempts.
        var failedAttempts = 0;
        while (true)
        {
            // Each attempt starts from a fresh PsResponse, so the error, body and parsed data of
            // an earlier attempt never leak into the returned one.
            var result = new PsResponse { Url = maskedUrl, Resource = resource };
            HttpResponseMessage? response = null;
            var canRetry = false;
            var delay = TimeSpan.Zero;
            // The linked source merges the caller's token with this attempt's own timeout; the
            // catch below uses the caller's token to tell a timeout from a real cancellation.
            using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var timeout = GetTimeout(settings);
            requestTimeout.CancelAfter(timeout);
            var stopwatch = Stopwatch.StartNew();
            try
            {
                var (httpResponse, sendError) = await SendAsync(url, authorization, requestTimeout.Token);
                response = httpResponse;
                // A refused redirect ends the request without retrying, because canRetry stays
                // false.
                if (sendError is not null)
                {
                    stopwatch.Stop();
                    result.Error = sendError;
                }
                else
                {
                    result.Body = await response!.Content.ReadAsStringAsync(requestTimeout.Token);
                    // The stopwatch stops after the body is read, so DurationMs covers transfer
                    // but not masking and parsing.
                    stopwatch.Stop();
                    result.StatusCode = (int)response.StatusCode;
                    // Masking happens before parsing, so error messages taken from the body never
                    // contain the key.
                    result.Body = MaskBody(settings, result.Body);
                    ParseBody(result);

                    // Success needs all four conditions: a 2xx status, JSON content, and no error
                    // text or error entries from ParseBody.
                    if (response.IsSuccessStatusCode && result.IsJson && string.IsNullOrEmpty(result.Error) && !result.Errors.Any())
                    {
                        result.IsSuccess = true;
                    }
                    else if (response.StatusCode == HttpStatusCode.NotFound &&
                        (result.IsJson || result.Errors.Any()) &&
                        result.PsErrorCode != 999)
                    {
                        result.IsSuccess = true;
                        result.IsNotFound = true;
                        result.Root = default;
                    }
                    else
                    {
                        result.Error = DescribeError(settings, result, resource);
                        // The && binds tighter than ||, so 429 is always retried while 5xx is
                        // retried only when the webservice is not disabled; 401, 403 and other 4xx
                        // fall through with no retry.
                        if (response.StatusCode == HttpStatusCode.TooManyRequests || result.StatusCode >= 500 && !result.IsDisabled)
                        {
                            failedAttempts++;
                            canRetry = failedAttempts < PrestashopMigrationDefaults.MaxAttemptsPerRequest;
                            delay = GetRetryDelay(response, failedAttempts);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                stopwatch.Stop();
                result.Error = $"No response from the store within {timeout.TotalSeconds:0}s. Increase Request Timeout for this operation.";
                failedAttempts++;
                canRetry = failedAttempts < PrestashopMigrationDefaults.MaxAttemptsPerRequest;
                delay = GetRetryDelay(null, failedAttempts);
            }
            catch (HttpRequestException ex)
            {
                stopwatch.Stop();
                result.Error = "Connection error: " + ex.Message;
                failedAttempts++;
                canRetry = failedAttempts < PrestashopMigrationDefaults.MaxAttemptsPerRequest;
                delay = GetRetryDelay(null, failedAttempts);
            }

            // Recorded in every outcome, including timeouts and connection errors.
            result.DurationMs = (int)stopwatch.ElapsedMilliseconds;
            response?.Dispose();

            if (settings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync(
                    $"GET {maskedUrl} -> {result.StatusCode} in {result.DurationMs} ms" +
                    $"{Environment.NewLine}Authorization: {(authorization is null ? "not set (key in query string)" : "Basic " + MaskKey(settings.WebserviceKey))}" +
                    $"{Environment.NewLine}Body: {Truncate(result.Body, 20000)}" +
                    (string.IsNullOrEmpty(result.Warning) ? string.Empty : $"{Environment.NewLine}Warning: {result.Warning}") +
                    (string.IsNullOrEmpty(result.Error) ? string.Empty : $"{Environment.NewLine}Error: {result.Error}"));

            if (!canRetry)
                return result;

            // Waiting uses the caller's token, so cancelling during backoff throws instead of
            // starting another attempt.
            await Task.Delay(delay, cancellationToken);
        }
    }

    /// <summary>
    /// Returns the JSON root of a successful response and throws otherwise.
    /// </summary>
    public virtual async Task<JsonElement> GetDataAsync(
        PrestashopMigrationSettings settings, string resource, string? query,
        CancellationToken cancellationToken)
    {
        // Not-found results count as successful and return the default element, so callers must
        // check its kind before reading from it.
        var response = await GetJsonAsync(settings, resource, query, cancellationToken);
        if (!response.IsSuccess)
            throw new PrestashopApiException(response.Error ?? response.ErrorMessage, response);
        return response.Root;
    }

    /// <summary>
    /// Fetches the API root (no resource, no query) as XML: the only place that lists available
    /// resources. Returns the href of the resource list and the resource names in document order,
    /// each with a flag telling whether its default view is <c>full</c>.
    /// </summary>
    public virtual async Task<(string Href, IList<(string Name, bool FullByDefault)> Resources)> GetRootXmlAsync(
        PrestashopMigrationSettings settings, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(MigrationSettingsService.NormalizeStoreUrl(settings.StoreUrl)))
            throw new PrestashopApiException("StoreUrl is empty.");

        if (string.IsNullOrWhiteSpace(settings.WebserviceKey))
            throw new PrestashopApiException("WebserviceKey is empty.");

        // The root is requested without output_format so the store answers in XML, but id_shop is
        // still added.
        var url = BuildUrl(settings, string.Empty, null, json: false, withShop: true);
        var maskedUrl = MaskUrl(settings, url);
        var result = new PsResponse { Url = maskedUrl, Resource = string.Empty };
        var stopwatch = Stopwatch.StartNew();
        try
        {
            using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The root call is capped at 60 seconds; together with the 30-second minimum of
            // GetTimeout this gives 30–60 seconds, and it is made only once with no retry.
            requestTimeout.CancelAfter(TimeSpan.FromSeconds(Math.Min(60, GetTimeout(settings).TotalSeconds)));
            var (httpResponse, sendError) = await SendAsync(url, GetAuthorizationHeader(settings), requestTimeout.Token);
            if (sendError is not null)
                result.Error = sendError;
            else
                using (var response = httpResponse!)
                {
                    // The body is masked as soon as it is read, before logging or any error
                    // message can include it.
                    result.Body = MaskBody(settings, await response.Content.ReadAsStringAsync(requestTimeout.Token));
                    result.StatusCode = (int)response.StatusCode;
                }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            result.Error = $"No response from the store while loading the API root at {maskedUrl}. Increase Request Timeout for this operation.";
        }
        catch (HttpRequestException ex)
        {
            result.Error = $"{maskedUrl}: {ex.Message}";
        }
        result.DurationMs = (int)stopwatch.ElapsedMilliseconds;

        if (settings.showDebugInfo)
            await LogMessageAsync(settings,
                $"GET {maskedUrl} -> {result.StatusCode} in {result.DurationMs} ms" +
                $"{Environment.NewLine}Body: {Truncate(result.Body, 20000)}" +
                (string.IsNullOrEmpty(result.Error) ? string.Empty : $"{Environment.NewLine}Error: {result.Error}"));

        // Transport failures and refused redirects are thrown before any XML parsing.
        if (!string.IsNullOrEmpty(result.Error))
            throw new PrestashopApiException(result.Error, result);

        XDocument? document = null;
        try
        {
            // Bodies that are not XML or not well formed leave document null, and the root-element
            // check below reports them along with status and body excerpt.
            if (!string.IsNullOrWhiteSpace(result.Body) && result.Body.TrimStart().StartsWith('<'))
                document = XDocument.Parse(result.Body.Trim());
        }
        catch (XmlException)
        {
            document = null;
        }

        if (document?.Root is null || !string.Equals(document.Root.Name.LocalName, "prestashop", StringComparison.OrdinalIgnoreCase))
        {
            var kind = result.StatusCode == 404
                ? "the store returned 404 for / (resource list)"
                : "the store did not return a PrestaShop XML document";
            throw new PrestashopApiException($"{maskedUrl} returned HTTP {result.StatusCode} but {kind}. Response: {Truncate(result.Body, 300)}", result);
        }

        // Errors are collected after the root element is confirmed, so a non-2xx status or any
        // errors element throws with the description from DescribeError.
        ParseXmlErrors(result);
        if (result.StatusCode < 200 || result.StatusCode > 299 || result.Errors.Any())
            throw new PrestashopApiException(DescribeError(settings, result, "API root"), result);

        var resources = document.Root.Elements().FirstOrDefault(element => element.Name.LocalName == "resources");
        if (resources is null)
            throw new PrestashopApiException($"{maskedUrl} exposed no available resource list.", result);

        var href = resources.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == "href")?.Value;
        // The shop_url element is left out of the list; each remaining child yields its local name
        // and whether its get_fields attribute equals "full", ignoring case.
        var items = resources.Elements()
            .Where(element => element.Name.LocalName != "shop_url")
            .Select(element => (element.Name.LocalName, string.Equals(
                element.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName == "get_fields")?.Value, "full", StringComparison.OrdinalIgnoreCase)))
            .ToList();
        return (href, items);
    }
    #endregion
}
