using System.Runtime.CompilerServices;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;

/// <summary>
/// Read-only access to a PrestaShop shop through its webservice.
/// </summary>
public interface IPrestashopSource
{
    /// <summary>
    /// Test the connection and webservice key. Returns false with the reason as the message.
    /// </summary>
    Task<(bool Ok, string ErrorMessage)> TestAsync(PrestashopMigrationSettings settings, CancellationToken cancellationToken);

    /// <summary>
    /// Collect the source shop information used by the mapper.
    /// </summary>
    Task<ShopInfo> GetShopInfoAsync(PrestashopMigrationSettings settings, CancellationToken cancellationToken);

    /// <summary>
    /// Total resource count, or null with an error message.
    /// </summary>
    Task<(int? Count, string ErrorMessage)> CountAsync(PrestashopMigrationSettings settings, string resource,
        IDictionary<string, string> filters, CancellationToken cancellationToken);

    /// <summary>
    /// Stream a resource in pages, starting after the given id.
    /// </summary>
    IAsyncEnumerable<PsPage> ReadPagesAsync(PrestashopMigrationSettings settings, string resource,
        IDictionary<string, string> filters, string sort, int pageSize, long afterId, CancellationToken cancellationToken);

    /// <summary>
    /// Fetch rows of a resource for a list of ids.
    /// </summary>
    Task<IList<JsonElement>> GetByIdsAsync(PrestashopMigrationSettings settings, string resource,
        IEnumerable<long> ids, CancellationToken cancellationToken);

    /// <summary>
    /// Fetch rows of a resource by parent field values.
    /// </summary>
    Task<IList<JsonElement>> GetByParentAsync(PrestashopMigrationSettings settings, string resource,
        string parentField, IEnumerable<string> parentValues, IDictionary<string, string> extraFilters,
        CancellationToken cancellationToken);

    /// <summary>
    /// Fetch all rows of a resource.
    /// </summary>
    Task<IList<JsonElement>> GetAllAsync(PrestashopMigrationSettings settings, string resource,
        IDictionary<string, string> filters = null, CancellationToken cancellationToken = default, string sort = null, string display = null);

    /// <summary>
    /// Download image bytes, limited to the given maximum size.
    /// </summary>
    Task<(byte[] Data, string ContentType, string Error)> GetImageAsync(PrestashopMigrationSettings settings,
        string imageType, long objectId, long? imageId, string linkRewrite, long maxBytes, CancellationToken cancellationToken);

    /// <summary>
    /// Download a PrestaShop attachment file, limited to the given maximum size.
    /// </summary>
    Task<(byte[] Data, string ContentType, string FileName, string Error)> GetAttachmentFileAsync(
        PrestashopMigrationSettings settings, long attachmentId, long maxBytes, CancellationToken cancellationToken);
}
