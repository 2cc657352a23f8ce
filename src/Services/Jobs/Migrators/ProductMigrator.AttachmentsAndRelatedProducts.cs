/*
 * Attaches a product's first Prestashop attachment as its nopCommerce sample download and, in a
 * separate pass, links migrated products to their accessories and pack components as related
 * products. SaveAttachmentAsync reuses a download already recorded in the migration map under a
 * key built from the attachment id; otherwise it fetches the file from the source, inserts a
 * Download and records the mapping, so a later run finds it instead of fetching again.
 * SaveRelatedProductsAsync pages through the current run's staged product rows in batches of 500,
 * resolves each related Prestashop id to a nop product id through the map, and inserts only links
 * that are not already there. Related ids with no mapped product are skipped, so products must be
 * mapped before the second pass can link them.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Services.Catalog;
using Nop.Services.Media;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    #region Methods

    /// <summary>
    /// Handles Prestashop`s product attachment association.
    /// </summary>
    protected async Task SaveAttachmentAsync(MigrationContext context, Product product, JsonElement json)
    {
        PrestashopMigrationSettings settings = context.Settings;

        IList<long> attachmentIds = PrestashopJson.AssocIds(json, "attachments");
        // When attachment import is off or the product has no attachments, nothing changes, and
        // any sample download the product already has is left as it is.
        if (!settings.ImportAttachments || attachmentIds.Count == 0)
            return;

        //nopCommerce has a single sample download slot, only the first attachment is imported
        long attachmentId = attachmentIds[0];
        if (attachmentIds.Count > 1)
        {
            // Each skipped attachment is named by its localized name, then its file_name, and by
            // its bare id when it is not in _attachments. For example, three attachments give a
            // warning listing the second and third.
            IEnumerable<string> skipped = attachmentIds.Skip(1).Select(id => _attachments.TryGetValue(id, out JsonElement attachment)
                ? context.Lang(attachment, "name") ?? PrestashopJson.Str(attachment, "file_name")
                : id.ToString(CultureInfo.InvariantCulture));
            await WarnAsync(
                context,
                $"Product '{product.Name}' has {attachmentIds.Count - 1} additional attachments (nopCommerce has a single sample download slot), only the first one was imported: {string.Join(", ", skipped)}.",
                PrestashopEntityType.Product,
                PrestashopId.For(PrestashopMigrationDefaults.ProductsResource, PrestashopJson.Id(json)),
                product.Id);
        }

        // The key holds only the attachment id and not the product, so several products sharing
        // one attachment map to a single Download, and every product after the first reuses it.
        string downloadKey = PrestashopMigrationDefaults.SampleDownloadIdPrefix + attachmentId.ToString(CultureInfo.InvariantCulture);
        MigrationMap downloadMap = await _services.MapService.GetAsync(context.StoreId, downloadKey);
        // A map row whose download can no longer be loaded yields null, which leads to a fresh
        // fetch and a new mapping under the same key.
        Download nopDownload = downloadMap != null
            ? await _downloadService.GetDownloadByIdAsync(downloadMap.NopEntityId)
            : null;

        if (nopDownload == null)
        {
            // If CanReadAsync returns false, the method returns here and the product gets no
            // sample download on this run.
            if (!await CanReadAsync(context, "attachments", "product sample downloads"))
                return;

            //an attachment over the size limit is left empty, so it is not fetched from prestashop
            long maxSizeBytes = settings.SkipImagesLargerThanMb > 0 ? settings.SkipImagesLargerThanMb * 1024L * 1024L : 0L;
            (byte[] fileContent, string mimeType, string fileName, string skipReason) =
                await _services.Source.GetAttachmentFileAsync(settings, attachmentId, maxSizeBytes, context.CancellationToken);

            // No mapping is saved on this path, so a later run tries the download again.
            if (fileContent == null)
            {
                await WarnAsync(
                    context,
                    $"Prestashop attachment {attachmentId} sample file for product '{product.Name}' was not downloaded: {skipReason}",
                    PrestashopEntityType.Attachment,
                    PrestashopId.For("attachments", attachmentId),
                    product.Id);

                return;
            }

            // When the attachment is not cached, meta stays default with an Undefined ValueKind;
            // the ValueKind checks below keep it from being read.
            _attachments.TryGetValue(attachmentId, out JsonElement meta);
            // The file name falls back from the source response, to the cached file_name, to
            // "attachment-{id}". For example, attachment 12 with no name anywhere becomes
            // "attachment-12", with an empty extension.
            fileName = string.IsNullOrWhiteSpace(fileName) && meta.ValueKind == JsonValueKind.Object
                ? PrestashopJson.Str(meta, "file_name")
                : fileName;

            fileName = string.IsNullOrWhiteSpace(fileName)
                ? $"attachment-{attachmentId}"
                : fileName;

            // The cached mime_type is preferred over the type returned with the file. The name is
            // split, so "manual.pdf" is stored as Filename "manual" and Extension ".pdf".
            nopDownload = new Download
            {
                DownloadGuid = Guid.NewGuid(),
                UseDownloadUrl = false,
                DownloadUrl = string.Empty,
                DownloadBinary = fileContent,
                ContentType = meta.ValueKind == JsonValueKind.Object && !string.IsNullOrEmpty(PrestashopJson.Str(meta, "mime_type"))
                    ? PrestashopJson.Str(meta, "mime_type")
                    : mimeType,
                Filename = Path.GetFileNameWithoutExtension(fileName),
                Extension = Path.GetExtension(fileName),
                IsNew = true
            };

            await _downloadService.InsertDownloadAsync(nopDownload);
            // The map row is saved after the insert, so nopDownload.Id is already assigned. The
            // full file name is stored as the label and the product as the parent.
            await _services.MapService.SaveAsync(
                context.StoreId,
                PrestashopEntityType.SampleDownload,
                downloadKey,
                PrestashopMigrationDefaults.SampleDownloadEntityName,
                nopDownload.Id,
                context.Run.Id,
                true,
                fileName,
                product.Id);
        }

        // The product is written only when the flag or the download id differs, so a rerun with
        // the same attachment makes no update.
        if (!product.HasSampleDownload || product.SampleDownloadId != nopDownload.Id)
        {
            product.HasSampleDownload = true;
            product.SampleDownloadId = nopDownload.Id;
            await _productService.UpdateProductAsync(product);
        }
    }

    /// <summary>
    /// Links stored products as related products (accessories and pack components).
    /// </summary>
    protected async Task SaveRelatedProductsAsync(MigrationContext context)
    {
        PrestashopMigrationSettings settings = context.Settings;
        // Either setting alone is enough to run the pass; with both off no staging rows are read.
        if (!settings.ImportAccessoriesAsRelatedProducts && !settings.ImportPackComponentsAsRelatedProducts)
            return;

        int linked = 0;
        // lastId is a cursor. Each batch is requested after it, and it then moves to the last
        // row's id, until an empty batch ends the loop.
        int lastId = 0;
        while (true)
        {
            await CheckRequestsAsync(context, false);

            IList<MigrationStaging> batch = await _services.StagingService.GetBatchAsync(
                context.Run.Id,
                MigrationStepType.Products,
                [PrestashopEntityType.Product],
                lastId,
                500);

            if (batch.Count == 0)
                break;

            lastId = batch[^1].Id;
            // Only rows that were loaded or skipped and already have a nop product id get links;
            // other statuses and unmapped rows are passed over.
            foreach (MigrationStaging row in batch.Where(row
                => (row.Status == StagingStatus.Loaded || row.Status == StagingStatus.Skipped) && row.NopEntityId > 0))
            {
                JsonElement json = PrestashopJson.Parse(row.Json);

                List<long> relatedIds = [];
                if (settings.ImportAccessoriesAsRelatedProducts)
                    relatedIds.AddRange(PrestashopJson.AssocIds(json, PrestashopMigrationDefaults.Association.Accessories));

                if (settings.ImportPackComponentsAsRelatedProducts)
                    relatedIds.AddRange(PrestashopJson.Assoc(json, PrestashopMigrationDefaults.Association.ProductBundle).Select(item => PrestashopJson.Long(item, PrestashopMigrationDefaults.PackItemProductIdField) ?? 0L));

                if (relatedIds.Count == 0)
                    continue;

                IList<RelatedProduct> existing = await _productService.GetRelatedProductsByProductId1Async(row.NopEntityId, true);
                // New links are numbered after the existing ones. For example, with two existing
                // links the new ones get display orders 2, 3 and so on.
                int displayOrder = existing.Count;
                foreach (long relatedId in relatedIds.Where(id => id > 0).Distinct())
                {
                    int relatedNopId = await _services.MapService.GetNopIdAsync(context.StoreId, PrestashopId.For(PrestashopMigrationDefaults.ProductsResource, relatedId));
                    // Unmapped ids (0), links from a product to itself, and targets already linked
                    // are skipped. Adding each new link to existing also stops an id that appears
                    // as both accessory and pack item from being linked twice.
                    if (relatedNopId == 0 || relatedNopId == row.NopEntityId || existing.Any(item => item.ProductId2 == relatedNopId))
                        continue;

                    RelatedProduct related = new()
                    {
                        ProductId1 = row.NopEntityId,
                        ProductId2 = relatedNopId,
                        DisplayOrder = displayOrder++
                    };

                    await _productService.InsertRelatedProductAsync(related);
                    existing.Add(related);
                    linked++;
                }
            }

            // The heartbeat is checked once per batch, not per row, and is sent only after the
            // interval has passed since the last one.
            if (DateTime.UtcNow - context.LastHeartbeatUtc > PrestashopMigrationDefaults.HeartbeatInterval)
                await HeartbeatAsync(context);
        }

        // The summary is logged only when at least one link was created.
        if (linked > 0)
            await LogAsync(context, MigrationLogLevel.Info, $"{linked:N0} related product associations were created.");
    }

    #endregion
}
