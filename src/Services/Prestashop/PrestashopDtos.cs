/*
 * Carries results from the PrestaShop WebService: a page of raw JSON rows with paging markers, and
 * an exception that wraps a failed call's response and reads its status and error flags from it.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;

/// <summary>One raw page of results; rows are kept as <see cref="JsonElement"/>.</summary>
public class PsPage
{
    public long LastId { get; set; }
    public bool HasMore { get; set; }
    public IList<JsonElement> Items { get; set; } = new List<JsonElement>();
}

/// <summary>Raised when a WebService call fails.</summary>
public class PrestashopApiException : Exception
{
    public PrestashopApiException(string message, PsResponse response = null, Exception innerException = null)
        : base(message, innerException)
    {
        Response = response;
        // Errors is never null: without a response it is an empty list.
        Errors = response?.Errors ?? new List<PsError>();
    }

    public PsResponse Response { get; }
    public IList<PsError> Errors { get; }
    /// <summary>
    /// Without a response the status is 0, so IsNotFound is then false and the other flags default
    /// to false.
    /// </summary>
    public int StatusCode => Response?.StatusCode ?? 0;
    public int? PsErrorCode => Response?.PsErrorCode;
    public bool IsForbidden => Response?.IsForbidden ?? false;
    public bool IsUnauthorized => Response?.IsUnauthorized ?? false;
    public bool IsNotFound => StatusCode == 404;
    public bool IsDisabled => Response?.IsDisabled ?? false;
}
