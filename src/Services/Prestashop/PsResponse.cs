/*
 * Holds the outcome of one PrestaShop webservice call, including status, raw body, parsed JSON
 * root and error list, and derives classifications and readable text from them. PsErrorCode takes
 * the first non-null code in Errors, which IsForbidden, IsUnauthorized and IsDisabled combine with
 * the HTTP status. ErrorMessage merges Error with the per-error messages, and FormatDetails builds
 * log text from URL, timing, body and that message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;

/// <summary>
/// Structured PrestaShop webservice response.
/// </summary>
public class PsResponse
{
    public bool IsSuccess { get; set; }
    public int StatusCode { get; set; }
    public string Url { get; set; }
    public string Resource { get; set; }
    public string Body { get; set; }
    public bool IsJson { get; set; }
    public JsonElement Root { get; set; }
    public bool IsNotFound { get; set; }
    public string Error { get; set; }
    public string Warning { get; set; }
    public int DurationMs { get; set; }
    public IList<PsError> Errors { get; set; } = new List<PsError>();
    public int? PsErrorCode => Errors.Select(error => error.Code).FirstOrDefault(code => code.HasValue);
    /// <summary>
    /// A 401 carrying code 21 or 26 counts as forbidden rather than unauthorized, so IsUnauthorized
    /// is false for it.
    /// </summary>
    public bool IsForbidden => StatusCode is 403 or 405 || (StatusCode == 401 && PsErrorCode is 21 or 26);
    public bool IsUnauthorized => StatusCode == 401 && !IsForbidden;
    public bool IsDisabled => StatusCode == 503 && (PsErrorCode == 22 || Body?.Contains("webservice is disabled", StringComparison.OrdinalIgnoreCase) == true);

    public string ErrorMessage
    {
        get
        {
            var messages = Errors
                .Select(error => error.Code.HasValue ? $"{error.Message} (code {error.Code})" : error.Message)
                .Where(message => !string.IsNullOrEmpty(message))
                .Distinct()
                .ToList();

            // Error is prepended only if it does not already contain one of the messages, which
            // avoids repeating the same text.
            if (!string.IsNullOrEmpty(Error) && !messages.Any(message => Error.Contains(message)))
                messages.Insert(0, Error);

            // With no messages, a status above zero gives the HTTP text and zero gives the
            // not-found text.
            return messages.Any() ? string.Join(" ", messages) : (StatusCode > 0 ? $"PrestaShop returned HTTP {StatusCode}" : "Requested resource was not found.");
        }
    }

    public string FormatDetails()
    {
        var details = new StringBuilder();
        details.AppendLine($"URL: {Url}");
        details.AppendLine(StatusCode > 0 ? $"HTTP {StatusCode} in {DurationMs} ms" : "No HTTP response");
        if (!string.IsNullOrEmpty(Body))
            details.AppendLine(PrestashopWebserviceClient.Truncate(Body, 20000));
        if (!string.IsNullOrEmpty(Error) || Errors.Any())
        {
            details.AppendLine();
            details.AppendLine($"Error: {ErrorMessage}");
        }

        // The body is cut to 20000 characters first, and then the whole text is cut to the logging
        // limit.
        return PrestashopWebserviceClient.Truncate(details.ToString().TrimEnd(), PrestashopMigrationDefaults.MaxLoggedBodyLength);
    }
}

public class PsError
{
    public int? Code { get; set; }
    public string Message { get; set; }
}
