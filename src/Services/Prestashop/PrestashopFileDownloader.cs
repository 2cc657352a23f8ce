/*
 * Fetches a file from a URL and returns it as bytes with a MIME type and file name, or as an error
 * string for expected failures instead of throwing. DownloadAsync makes up to three attempts, each
 * under its own timeout, follows redirects by hand, then checks status, size and content type
 * before streaming the body through ReadBodyAsync under the byte cap. On error statuses it reads a
 * small capped body with ReadErrorBodyAsync and passes it to ReadWebserviceError to recover a
 * PrestaShop error code and message. GetImageMimeType decides whether a response counts as an
 * image when imagesOnly is set.
 */
using System.Net;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit;
using Nop.Core;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;

/// <summary>
/// Downloads product images and other files from the Prestashop shop over plain HTTP.
/// </summary>
public class PrestashopFileDownloader
{
    /// <summary>
    /// Starts the error text for a product with no stored file, so that case can be told apart from
    /// other failures by its prefix.
    /// </summary>
    public const string NoFileErrorPrefix = "No file";

    /// <summary>
    /// Read buffer size for ReadBodyAsync: 65,536 bytes per chunk.
    /// </summary>
    protected const int ChunkSize = 64 * 1024;

    /// <summary>
    /// Cap on error bodies read for diagnostics: 16,384 bytes; a longer body is dropped and treated
    /// as having no readable error.
    /// </summary>
    protected const int MaxErrorBodyLength = 16 * 1024;

    protected readonly HttpClient _httpClient;

    public PrestashopFileDownloader(HttpClient httpClient)
    {
        // Per-request timeouts are applied on a linked token; leaving HttpClient.Timeout at its
        // default (100 s) would kill large photo downloads mid-transfer.
        httpClient.Timeout = Timeout.InfiniteTimeSpan;
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(PrestashopMigrationDefaults.UserAgent);

        _httpClient = httpClient;
    }

    /// <summary>
    /// Downloads a file, validating it before returning the bytes.
    /// </summary>
    /// <param name="url">Absolute URL of the file.</param>
    /// <param name="authorization">
    /// Full <c>Authorization</c> header value. While it is set, a redirect to another host is refused,
    /// so the credentials are never sent to a third-party origin.
    /// </param>
    /// <param name="maxBytes">Hard cap; oversized bodies are rejected rather than truncated.</param>
    /// <param name="imagesOnly">Refuse non-image payloads.</param>
    /// <returns>
    /// Bytes, detected MIME type and file name, or an error string describing the failure.
    /// </returns>
    public virtual async Task<(byte[] Data, string MimeType, string FileName, string Error)> DownloadAsync(
        string url, string authorization, long maxBytes, bool imagesOnly, CancellationToken cancellationToken)
    {
        // A missing, blank or relative URL yields an error at once, with no request and no retry.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var start))
        {
            return (null, null, null, "Product has no image.");
        }

        string error = null;
        // Attempts run from 1 to 3; timeouts, HttpRequestException and retryable statuses fall
        // through to the back-off at the end of the loop, while every definite outcome returns
        // from inside.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Each attempt, including all its redirect hops and the body read, shares this one
                // timeout; cancelling the caller's token also cancels it.
                timeout.CancelAfter(TimeSpan.FromSeconds(PrestashopMigrationDefaults.DefaultRequestTimeoutSeconds));

                HttpResponseMessage response = null;
                try
                {
                    // Redirects are walked by hand rather than left to HttpClient so a redirect to
                    // another host, or from HTTPS to plain HTTP, can be refused while the
                    // Authorization header is in play.
                    // Set it per-hop on this request only: writing DefaultRequestHeaders here
                    // would race with concurrent downloads sharing this HttpClient.
                    var current = start;
                    // hop counts redirects already followed; the check below stops the walk once
                    // it reaches MaxRedirects.
                    for (var hop = 0; ; hop++)
                    {
                        using var request = new HttpRequestMessage(HttpMethod.Get, current);
                        if (!string.IsNullOrEmpty(authorization))
                        {
                            request.Headers.TryAddWithoutValidation("Authorization", authorization);
                        }

                        // ResponseHeadersRead lets status, length and type be checked before any
                        // body is downloaded.
                        response = await _httpClient.SendAsync(
                            request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);

                        var code = (int)response.StatusCode;
                        // Any non-3xx status, or a 3xx without Location, ends the walk; a 3xx
                        // without Location then fails IsSuccessStatusCode and is handled as an
                        // error status.
                        if (code is < 300 or >= 400 || response.Headers.Location is null)
                        {
                            break;
                        }

                        // A relative Location such as /img/2.jpg is resolved against the URL of
                        // the hop that returned it.
                        var next = response.Headers.Location.IsAbsoluteUri
                            ? response.Headers.Location
                            : new Uri(current, response.Headers.Location);
                        // The redirect response is disposed and cleared before deciding, so the
                        // finally block never disposes it twice and an early return leaves nothing
                        // open.
                        response.Dispose();
                        response = null;

                        var sameHost = string.Equals(next.Host, current.Host, StringComparison.OrdinalIgnoreCase);
                        var downgrade = current.Scheme == Uri.UriSchemeHttps && next.Scheme != Uri.UriSchemeHttps;
                        // Without an Authorization value, redirects to other hosts or from HTTPS
                        // to HTTP are followed; with one, either is refused, and reaching the hop
                        // limit is refused in all cases.
                        if (hop >= PrestashopMigrationDefaults.MaxRedirects ||
                            ((!sameHost || downgrade) && !string.IsNullOrEmpty(authorization)))
                        {
                            return (null, null, null,
                                $"Blocked cross-origin redirect to {next.GetLeftPart(UriPartial.Authority)} (HTTP {code}).");
                        }

                        current = next;
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        error = $"HTTP {(int)response.StatusCode}";

                        // A parsed PrestaShop error is final and returned without retry, whatever
                        // the HTTP status.
                        var detail = ReadWebserviceError(await ReadErrorBodyAsync(response, timeout.Token));
                        if (detail is (var errorCode, var text))
                        {
                            // Error code 61, or a message mentioning a hex string, is reported
                            // under NoFileErrorPrefix; any other parsed error keeps its HTTP
                            // status and PrestaShop code.
                            return errorCode == 61 || text?.Contains("hex string", StringComparison.OrdinalIgnoreCase) == true
                                ? (null, null, null, $"{NoFileErrorPrefix} stored for this product (PrestaShop error {errorCode}): {text}).")
                                : (null, null, null, $"HTTP {(int)response.StatusCode} (Prestashop error {errorCode}): {text}");
                        }

                        // These client errors will not heal on retry.
                        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                            or HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.Gone)
                        {
                            // Only these five statuses stop early; any other error status, such as
                            // 500 or 429, keeps error set and is retried.
                            return (null, null, null, error);
                        }
                    }
                    else
                    {
                        // A missing Content-Length compares as false here, so such bodies are only
                        // checked while streaming; maxBytes of 0 or less disables the cap. The MB
                        // figure uses integer division, so a 1.5 MB cap reads as 1 MB.
                        if (maxBytes > 0 && response.Content.Headers.ContentLength > maxBytes)
                        {
                            return (null, null, null,
                                $"Image exceeds the {maxBytes / 1024 / 1024} MB limit.");
                        }

                        // The RFC 5987 encoded FileNameStar is preferred over the plain filename
                        // parameter; surrounding quotes and spaces are trimmed.
                        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar
                            ?? response.Content.Headers.ContentDisposition?.FileName;
                        fileName = fileName?.Trim('"', ' ');

                        string mimeType;
                        if (imagesOnly)
                        {
                            // The final URL after redirects, not the requested one, feeds the
                            // extension fallback.
                            mimeType = GetImageMimeType(response.Content.Headers.ContentType, current.ToString(), fileName);
                            if (string.IsNullOrEmpty(mimeType))
                            {
                                return (null, null, null,
                                    $"Response is not an image ({response.Content.Headers.ContentType?.MediaType}).");
                            }
                        }
                        else
                        {
                            mimeType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
                            if (mimeType.Contains("html", StringComparison.OrdinalIgnoreCase) ||
                                mimeType.Contains("xml", StringComparison.OrdinalIgnoreCase) ||
                                mimeType.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
                            {
                                return (null, null, null,
                                    $"Downloaded an HTML error page instead of a file ({mimeType}).");
                            }
                        }

                        // Null here means the body passed maxBytes while streaming, which also
                        // catches bodies with no Content-Length or one that understates the size.
                        var data = await ReadBodyAsync(response, maxBytes, timeout.Token);
                        if (data is null)
                        {
                            return (null, null, null,
                                $"Image exceeds the {maxBytes / 1024 / 1024} MB limit.");
                        }

                        if (data.Length == 0)
                        {
                            return (null, null, null, "Downloaded an empty image.");
                        }

                        return (data, mimeType, fileName, null);
                    }
                }
                finally
                {
                    // Disposes the final response on every return path; redirect responses were
                    // already disposed and nulled in the loop.
                    response?.Dispose();
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Only the per-attempt timeout lands here; a caller cancellation does not match
                // the filter and propagates.
                error = "Download timed out.";
            }
            catch (HttpRequestException ex)
            {
                // Connection-level failures are retried, keeping the last message.
                error = ex.Message;
            }

            if (attempt < 3)
            {
                // Back-off is 2 s after attempt 1 and 4 s after attempt 2; cancelling during the
                // wait throws instead of returning an error.
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), cancellationToken);
            }
        }

        // After three failed attempts the last recorded error is returned.
        return (null, null, null, error);
    }

    /// <summary>
    /// Extension fallback used only when the declared type is missing or application/octet-stream;
    /// keys match case-insensitively, so .JPG maps too.
    /// </summary>
    private static readonly Dictionary<string, string> _imageMimeTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".png"] = "image/png",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp",
        [".avif"] = "image/avif",
        [".bmp"] = "image/bmp",
        [".tif"] = "image/tiff",
        [".tiff"] = "image/tiff",
        [".svg"] = "image/svg+xml"
    };

    protected static string GetImageMimeType(System.Net.Http.Headers.MediaTypeHeaderValue contentType, string url, string fileName)
    {
        // Lowercased so the comparisons below ignore case, e.g. Image/PNG becomes image/png.
        var mediaType = contentType?.MediaType?.ToLowerInvariant();

        // Fold non-standard JPEG aliases into the canonical type.
        if (mediaType is "application/jpeg" or "application/jpg")
        {
            mediaType = "image/jpeg";
        }

        if (!string.IsNullOrEmpty(mediaType) && mediaType.StartsWith("image/"))
        {
            return mediaType;
        }

        // Any other declared type, bar a generic binary one, is not an image.
        if (!string.IsNullOrEmpty(mediaType) && mediaType != "application/octet-stream")
        {
            return null;
        }

        var extension = Path.GetExtension(fileName ?? string.Empty);
        if (string.IsNullOrEmpty(extension))
        {
            // A URL that does not parse as absolute is used as a raw path.
            var path = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : url;
            extension = Path.GetExtension(path ?? string.Empty);
        }

        // An unknown extension or no extension gives null, which DownloadAsync reports as not an
        // image.
        return _imageMimeTypes.GetValueOrDefault(extension);
    }

    /// <summary>
    /// Recovers the PrestaShop error code and message from an error body, either the XML
    /// envelope or a JSON <c>error</c> object.
    /// </summary>
    protected static (int? Code, string Message)? ReadWebserviceError(string body)
    {
        // Trims before testing, so leading whitespace does not hide the first character used to
        // choose between XML and JSON.
        if (string.IsNullOrWhiteSpace(body = body?.Trim()))
        {
            return null;
        }

        // A body starting with < is treated as XML; it is parsed only if it mentions error
        // somewhere, and must yield at least one error.
        if (body[0] == '<')
        {
            if (!body.Contains("error", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // A throwaway PsResponse carries the body so the client's XML error parser can fill
            // it; its PsErrorCode and ErrorMessage are then returned.
            var response = new PsResponse { Body = body };
            if (!PrestashopWebserviceClient.TryParseXmlErrors(response) || !response.Errors.Any())
            {
                return null;
            }

            return (response.PsErrorCode, response.ErrorMessage);
        }

        try
        {
            // Anything else is tried as JSON; a parse failure surfacing as JsonException gives
            // null, and so does an object without an error property.
            var element = PrestashopJson.Parse(body);
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty("error", out var error))
            {
                return null;
            }

            // error may be an array, of which only the first entry is used, or a single value; a
            // non-object entry yields no code and its text as the message.
            var first = error.ValueKind == JsonValueKind.Array ? error.EnumerateArray().FirstOrDefault() : error;
            return first.ValueKind == JsonValueKind.Object
                ? (PrestashopJson.Int(first, "code"), PrestashopJson.Str(first, "message"))
                : (null, first.ToString());
        }
        catch (JsonException)
        {
            return null;
        }
    }

    protected static async Task<string> ReadErrorBodyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // A body over MaxErrorBodyLength comes back null and becomes an empty string, which
            // ReadWebserviceError treats as no error detail.
            var bytes = await ReadBodyAsync(response, MaxErrorBodyLength, cancellationToken);
            return bytes is null ? string.Empty : Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            // Read failures only lose the detail; the caller still has the status-based error.
            // Cancellation is not caught here.
            return string.Empty;
        }
    }

    /// <summary>Streams a capped copy. Null on overflow.</summary>
    protected static async Task<byte[]> ReadBodyAsync(HttpResponseMessage response, long maxBytes, CancellationToken cancellationToken)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var output = new MemoryStream();
        var buffer = new byte[ChunkSize];
        while (true)
        {
            // A read can return fewer bytes than the buffer holds; only the bytes actually read
            // are counted and copied.
            var read = await stream.ReadAsync(buffer.AsMemory(), cancellationToken);
            if (read == 0)
            {
                return output.ToArray();
            }

            // The cap is checked before writing, so a body of exactly maxBytes is kept. Example
            // with full 64 KiB reads and maxBytes 100,000: 65,536 passes, then 65,536 + 65,536 =
            // 131,072 exceeds it and null is returned.
            if (maxBytes > 0 && output.Length + read > maxBytes)
            {
                return null;
            }

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
    }
}
