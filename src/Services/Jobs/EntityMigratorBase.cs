using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;

/// <summary>
/// Base of the migrators: stages source rows, loads the staged roots in batches with checkpoints,
/// counts the outcomes on the step, logs, and stops between rows when the run is paused or cancelled.
/// </summary>
public abstract class EntityMigratorBase : IEntityMigrator
{
    #region Fields

    protected readonly MigrationServices _services;

    #endregion

    #region Ctor

    protected EntityMigratorBase(MigrationServices services)
    {
        _services = services;
    }

    #endregion

    #region Properties

    /// <inheritdoc />
    public abstract MigrationStepType StepType { get; }

    /// <inheritdoc />
    public virtual IEnumerable<string> RequiredResources => MigrationSteps.GetRequiredResources(StepType);

    #endregion

    #region Pipeline

    /// <inheritdoc />
    public virtual Task<int?> CountAsync(MigrationContext context) => Task.FromResult(context.GetCount(StepType));

    /// <inheritdoc />
    public abstract Task ExtractAsync(MigrationContext context);

    /// <inheritdoc />
    public virtual Task LoadAsync(MigrationContext context) => Task.CompletedTask;

    /// <inheritdoc />
    public virtual Task PostLoadAsync(MigrationContext context) => Task.CompletedTask;

    #endregion

    #region Logging

    /// <summary>
    /// Writes a log line of the step.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="level">The level.</param>
    /// <param name="message">The message.</param>
    /// <param name="details">Optional details.</param>
    /// <param name="entityType">The PrestaShop entity type the line is about.</param>
    /// <param name="prestashopId">The PrestaShop id the line is about.</param>
    /// <param name="nopEntityId">The nopCommerce entity id the line is about.</param>
    protected virtual Task LogAsync(MigrationContext context, MigrationLogLevel level, string message, string details = null,
        PrestashopEntityType? entityType = null, string prestashopId = null, int nopEntityId = 0)
    {
        return _services.LogService.LogAsync(context.Settings, context.Run.Id, StepType, level, message, details,
            entityType, prestashopId, nopEntityId);
    }

    /// <summary>
    /// Writes a warning of the step.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="message">The message.</param>
    /// <param name="entityType">The PrestaShop entity type the line is about.</param>
    /// <param name="prestashopId">The PrestaShop id the line is about.</param>
    /// <param name="nopEntityId">The nopCommerce entity id the line is about.</param>
    protected virtual Task WarnAsync(MigrationContext context, string message, PrestashopEntityType? entityType = null,
        string prestashopId = null, int nopEntityId = 0)
    {
        return LogAsync(context, MigrationLogLevel.Warning, message, null, entityType, prestashopId, nopEntityId);
    }

    /// <summary>
    /// Writes a warning the first time its key is seen in the run.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="key">The key of the warning.</param>
    /// <param name="message">The message.</param>
    protected virtual async Task WarnOnceAsync(MigrationContext context, string key, string message)
    {
        if (context.WarnedOnce.Add(key))
            await WarnAsync(context, message);
    }

    /// <summary>
    /// Writes an information line the first time its key is seen in the run.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="key">The key of the line.</param>
    /// <param name="message">The message.</param>
    protected virtual async Task LogOnceAsync(MigrationContext context, string key, string message)
    {
        if (context.WarnedOnce.Add(key))
            await LogAsync(context, MigrationLogLevel.Info, message);
    }

    #endregion

    #region Run control

    /// <summary>
    /// Saves the step.
    /// </summary>
    /// <param name="context">Migration context.</param>
    protected virtual Task SaveStepAsync(MigrationContext context) => _services.RunService.UpdateStepAsync(context.Step);

    /// <summary>
    /// Saves the step and marks the run as alive.
    /// </summary>
    /// <param name="context">Migration context.</param>
    protected virtual async Task HeartbeatAsync(MigrationContext context)
    {
        await SaveStepAsync(context);

        var (cancelRequested, pauseRequested) = await _services.RunService.GetRequestsAsync(context.Run.Id);
        context.Run.CancelRequested = cancelRequested;
        context.Run.PauseRequested = pauseRequested;
        context.Run.HeartbeatUtc = DateTime.UtcNow;
        context.LastHeartbeatUtc = DateTime.UtcNow;
        await _services.RunService.UpdateRunAsync(context.Run);
    }

    /// <summary>
    /// Throws when the run was cancelled or paused. The stored requests are read at most once per
    /// heartbeat interval unless forced.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="force">Whether to read the stored requests now.</param>
    protected virtual async Task CheckRequestsAsync(MigrationContext context, bool force)
    {
        context.CancellationToken.ThrowIfCancellationRequested();

        if (!force && DateTime.UtcNow - context.LastRequestCheckUtc < PrestashopMigrationDefaults.HeartbeatInterval)
            return;

        context.LastRequestCheckUtc = DateTime.UtcNow;
        var (cancelRequested, pauseRequested) = await _services.RunService.GetRequestsAsync(context.Run.Id);
        if (!cancelRequested && !pauseRequested)
            return;

        await SaveStepAsync(context);

        if (cancelRequested)
            throw new MigrationCancelledException();

        throw new MigrationPausedException();
    }

    /// <summary>
    /// Whether an exception stops the step rather than failing one row.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="exception">The exception.</param>
    protected static bool IsStopping(MigrationContext context, Exception exception) =>
        exception is MigrationPausedException or MigrationCancelledException or MigrationStepSkippedException or MigrationStepAbortedException ||
        exception is OperationCanceledException && context.CancellationToken.IsCancellationRequested;

    #endregion

    #region Extract

    /// <summary>
    /// Marks the step as extracting.
    /// </summary>
    /// <param name="context">Migration context.</param>
    protected virtual async Task BeginExtractAsync(MigrationContext context)
    {
        context.Step.Status = MigrationStepStatus.Extracting;
        await SaveStepAsync(context);
    }

    /// <summary>
    /// Marks the step as extracted, so that the engine loads it.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="count">The number of staged roots.</param>
    protected virtual async Task EndExtractAsync(MigrationContext context, int count)
    {
        context.Step.Extracted = count;
        context.Step.Status = MigrationStepStatus.Extracted;
        await SaveStepAsync(context);
    }

    /// <summary>
    /// Creates a staging row of the step.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="entityType">The PrestaShop entity type.</param>
    /// <param name="prestashopId">The staged id of the row.</param>
    /// <param name="parentId">The staged id of the parent row, null for a root.</param>
    /// <param name="index">The processing order.</param>
    /// <param name="raw">The source JSON.</param>
    protected virtual MigrationStaging NewRow(MigrationContext context, PrestashopEntityType entityType, string prestashopId,
        string parentId = null, int index = 0, string raw = null)
    {
        return new MigrationStaging
        {
            RunId = context.Run.Id,
            StepType = StepType,
            EntityType = entityType,
            PrestashopId = PrestashopId.StagingId(prestashopId),
            ParentId = PrestashopId.StagingId(parentId),
            SortOrder = index,
            Json = raw,
            Status = StagingStatus.Pending,
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Reads a resource page by page, from the extract cursor of the step on, and stages the rows
    /// each page is turned into.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="resource">The webservice resource.</param>
    /// <param name="filters">The filters.</param>
    /// <param name="sort">The sort, null for ascending ids.</param>
    /// <param name="pageSize">The page size.</param>
    /// <param name="toRows">Turns a page into staging rows.</param>
    /// <returns>The number of staged roots (rows without parent) of the step.</returns>
    protected virtual async Task<int> ExtractPagedAsync(MigrationContext context, string resource, IDictionary<string, string> filters,
        string sort, int pageSize, Func<IList<JsonElement>, Task<IList<MigrationStaging>>> toRows)
    {
        var step = context.Step;
        var afterId = long.TryParse(step.ExtractCursor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cursor) ? cursor : 0;
        var count = afterId > 0 ? step.Extracted : 0;

        await foreach (var page in _services.Source.ReadPagesAsync(context.Settings, resource, filters, sort, pageSize, afterId, context.CancellationToken))
        {
            await CheckRequestsAsync(context, false);

            var rows = await toRows(page.Items);
            foreach (var chunk in rows.Chunk(PrestashopMigrationDefaults.StagingInsertBatch))
                await _services.StagingService.InsertBatchAsync(chunk);

            count += rows.Count(row => row.ParentId == null);
            step.Extracted = count;
            step.ExtractCursor = page.LastId.ToString(CultureInfo.InvariantCulture);
            await HeartbeatAsync(context);
        }

        return count;
    }

    /// <summary>
    /// Reads the rows of a resource whose parent field holds one of the given values and turns them
    /// into staging rows. A resource the webservice key may not read is warned about once and skipped.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="resource">The child resource.</param>
    /// <param name="parentField">The field of the child that holds the parent id.</param>
    /// <param name="parentIds">The parent ids.</param>
    /// <param name="entityType">The entity type of the children.</param>
    /// <param name="parentIdOf">Gives the staged id of the parent of a child.</param>
    /// <param name="idField">The id field of a child row that has no "id".</param>
    /// <param name="filters">Further filters.</param>
    /// <param name="customSortOrder">Gives the processing order of a child, else its position.</param>
    protected virtual async Task<IList<MigrationStaging>> ExtractChildrenAsync(MigrationContext context, string resource,
        string parentField, IEnumerable<string> parentIds, PrestashopEntityType entityType, Func<JsonElement, string> parentIdOf,
        string idField = null, IDictionary<string, string> filters = null, Func<JsonElement, int> customSortOrder = null)
    {
        var ids = parentIds.ToList();
        if (!ids.Any() || !await CanReadAsync(context, resource, $"{entityType} rows"))
            return new List<MigrationStaging>();

        IList<JsonElement> children;
        try
        {
            children = await _services.Source.GetByParentAsync(context.Settings, resource, parentField, ids, filters, context.CancellationToken);
        }
        catch (PrestashopApiException exception) when (exception.IsForbidden)
        {
            context.Shop?.GrantedResources.Remove(resource);
            await WarnOnceAsync(context, "resource-" + resource,
                $"The PrestaShop webservice denied '{resource}'; {entityType} rows are not imported: {exception.Message}");

            return new List<MigrationStaging>();
        }

        return children.Select((child, index) =>
        {
            var id = PrestashopJson.Id(child);
            if (id == 0 && idField != null)
                id = PrestashopJson.Long(child, idField) ?? 0;

            return NewRow(context, entityType, PrestashopId.For(resource, id), parentIdOf(child),
                customSortOrder?.Invoke(child) ?? index, child.GetRawText());
        }).ToList();
    }

    /// <summary>
    /// Whether the webservice key may read a resource; warns once when it may not.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="resource">The webservice resource.</param>
    /// <param name="purpose">What is not imported without the resource.</param>
    protected virtual async Task<bool> CanReadAsync(MigrationContext context, string resource, string purpose)
    {
        if (context.Shop == null || context.Shop.HasResource(resource))
            return true;

        await WarnOnceAsync(context, "resource-" + resource,
            $"The PrestaShop webservice resource '{resource}' is not accessible with this API key; {purpose} are not imported.");

        return false;
    }

    #endregion

    #region Load

    /// <summary>
    /// Gets the staged children of a batch of rows, grouped by the staged id of their parent.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="batch">The parent rows.</param>
    protected virtual async Task<Dictionary<string, List<MigrationStaging>>> GetChildrenOfBatchAsync(MigrationContext context,
        IList<MigrationStaging> batch)
    {
        var children = await _services.StagingService.GetChildrenAsync(context.Run.Id, batch.Select(row => row.PrestashopId).ToList());

        return children.GroupBy(row => row.ParentId).ToDictionary(group => group.Key, group => group.ToList());
    }

    /// <summary>
    /// Loads the pending staged roots of the step in batches, from the checkpoint of the step on.
    /// Each row's outcome is written to the row and counted on the step; a failing row is logged and
    /// the next one is loaded, until more rows fail than the error threshold allows.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="roots">The entity types of the roots.</param>
    /// <param name="batchSize">The number of rows per batch.</param>
    /// <param name="batchLoaded">Called with the pending rows of each batch before they are loaded.</param>
    /// <param name="loadRow">Loads one row.</param>
    protected virtual async Task LoadRootsAsync(MigrationContext context, PrestashopEntityType[] roots, int batchSize,
        Func<IList<MigrationStaging>, Task> batchLoaded = null, Func<MigrationStaging, JsonElement, Task<LoadResult>> loadRow = null)
    {
        var step = context.Step;
        var threshold = context.Settings.FailOnErrorThresholdPercent;

        step.Status = MigrationStepStatus.Loading;
        await SaveStepAsync(context);

        while (true)
        {
            await CheckRequestsAsync(context, false);

            var batch = await _services.StagingService.GetBatchAsync(context.Run.Id, StepType, roots, step.LastStagingId, batchSize);
            if (batch.Count == 0)
                break;

            var pending = batch.Where(row => row.Status == StagingStatus.Pending).ToList();
            if (pending.Any() && batchLoaded != null)
                await batchLoaded(pending);

            foreach (var row in pending)
            {
                await CheckRequestsAsync(context, false);
                await LoadRowAsync(context, row, loadRow);

                step.Processed++;
                step.LastStagingId = row.Id;

                if (threshold > 0 && step.Processed >= PrestashopMigrationDefaults.ErrorThresholdMinimumProcessed &&
                    step.Failed * 100L > step.Processed * (long)threshold)
                {
                    throw new MigrationStepAbortedException(
                        $"{step.Failed} of {step.Processed} rows failed, more than the error threshold of {threshold}%.");
                }

                if (DateTime.UtcNow - context.LastHeartbeatUtc > PrestashopMigrationDefaults.HeartbeatInterval)
                    await HeartbeatAsync(context);
            }

            step.LastStagingId = batch[^1].Id;
            await HeartbeatAsync(context);
        }
    }

    /// <summary>
    /// Loads one staged row and writes its outcome to the row and the step.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="row">The row.</param>
    /// <param name="loadRow">Loads the row.</param>
    protected virtual async Task LoadRowAsync(MigrationContext context, MigrationStaging row,
        Func<MigrationStaging, JsonElement, Task<LoadResult>> loadRow)
    {
        var step = context.Step;

        try
        {
            var result = await loadRow(row, PrestashopJson.Parse(row.Json));

            switch (result.Outcome)
            {
                case LoadOutcome.Inserted:
                    step.Succeeded++;
                    break;
                case LoadOutcome.Updated:
                    step.Updated++;
                    break;
                default:
                    step.Skipped++;
                    break;
            }

            row.Status = result.Outcome == LoadOutcome.Skipped ? StagingStatus.Skipped : StagingStatus.Loaded;
            row.NopEntityId = result.NopEntityId;
            row.Error = result.Reason;

            if (result.Outcome == LoadOutcome.Skipped && !string.IsNullOrEmpty(result.Reason))
                await LogAsync(context, MigrationLogLevel.Info, "Skipped: " + result.Reason, null, row.EntityType, row.PrestashopId, result.NopEntityId);
        }
        catch (Exception exception) when (!IsStopping(context, exception))
        {
            step.Failed++;
            step.LastError = exception.Message;
            row.Status = StagingStatus.Failed;
            row.Error = exception.Message;

            await LogAsync(context, MigrationLogLevel.Error, exception.Message, exception.ToString(), row.EntityType, row.PrestashopId);
        }

        await _services.StagingService.UpdateBatchAsync([row]);
    }

    /// <summary>
    /// Whether a mapped entity is to be updated: always, unless only changed rows are updated and the
    /// source hash or change date shows no change.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="map">The map row of the entity, null when not mapped.</param>
    /// <param name="sourceUpdatedUtc">The change date of the source row.</param>
    /// <param name="contentHash">The hash of the source row.</param>
    public static bool ShouldUpdate(MigrationContext context, MigrationMap map, DateTime? sourceUpdatedUtc, string contentHash)
    {
        if (map == null || !context.Settings.UpdateOnlyChanged)
            return true;

        if (!string.IsNullOrEmpty(contentHash) && !string.IsNullOrEmpty(map.ContentHash))
            return !string.Equals(contentHash, map.ContentHash, StringComparison.Ordinal);

        if (sourceUpdatedUtc.HasValue && map.PrestashopUpdatedAtUtc.HasValue)
            return sourceUpdatedUtc.Value > map.PrestashopUpdatedAtUtc.Value;

        return true;
    }

    /// <summary>
    /// Limits an entity to the target store when the settings ask for it.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="entity">The entity.</param>
    protected virtual async Task SaveStoreMappingAsync(MigrationContext context, BaseEntity entity)
    {
        if (!context.Settings.LimitToTargetStore || context.TargetStore == null)
            return;

        var entityName = entity.GetType().Name;
        var entityId = entity.Id;
        var storeId = context.TargetStore.Id;

        if (await _services.StoreMappingRepository.Table.AnyAsync(mapping =>
                mapping.EntityId == entityId && mapping.EntityName == entityName && mapping.StoreId == storeId))
            return;

        await _services.StoreMappingRepository.InsertAsync(new StoreMapping
        {
            EntityId = entityId,
            EntityName = entityName,
            StoreId = storeId
        });
    }

    #endregion

    #region Currency

    /// <summary>
    /// Whether amounts cannot be converted: the shop currency is missing in nopCommerce and the
    /// settings make that fail the steps that use it.
    /// </summary>
    /// <param name="context">Migration context.</param>
    public static bool IsCurrencyBlocked(MigrationContext context) =>
        context.ShopCurrency == null &&
        context.Settings.UnknownCurrencyMode == UnknownCurrencyMode.FailStep &&
        !string.IsNullOrEmpty(context.Shop?.CurrencyCode) &&
        !string.Equals(context.Shop.CurrencyCode, context.PrimaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Converts an amount of the shop currency to the primary store currency; 1:1 when the shop
    /// currency is the primary one or unknown.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="amount">The amount in the shop currency.</param>
    protected virtual Task<decimal> ToPrimaryAsync(MigrationContext context, decimal amount)
    {
        var shopCurrency = context.ShopCurrency;
        var primaryCurrency = context.PrimaryCurrency;

        if (shopCurrency == null || primaryCurrency == null || shopCurrency.Id == primaryCurrency.Id || shopCurrency.Rate == 0)
            return Task.FromResult(amount);

        return Task.FromResult(MoneyHelper.ToPrimary(amount, primaryCurrency.Rate / shopCurrency.Rate));
    }

    #endregion

    #region Pictures

    /// <summary>
    /// Whether images are downloaded in this run.
    /// </summary>
    /// <param name="context">Migration context.</param>
    protected virtual async Task<bool> CanDownloadImagesAsync(MigrationContext context)
    {
        if (!context.Settings.DownloadImages)
            return false;

        return context.Settings.ImageSourceMode != ImageSourceMode.Webservice ||
            await CanReadAsync(context, "images", "images");
    }

    /// <summary>
    /// The key of a downloaded image.
    /// </summary>
    /// <param name="type">The image type.</param>
    /// <param name="entityId">The PrestaShop id of the object.</param>
    /// <param name="imageId">The PrestaShop id of the image, null for the object's only image.</param>
    protected static string ImageKey(string type, long entityId, long? imageId) =>
        string.Create(CultureInfo.InvariantCulture, $"{type}/{entityId}/{imageId}");

    /// <summary>
    /// Downloads images, several at a time.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="images">The images.</param>
    /// <returns>The bytes and MIME type, or the error, of each image by <see cref="ImageKey"/>.</returns>
    protected virtual async Task<IDictionary<string, (byte[] Bytes, string Mime, string Error)>> DownloadImagesAsync(
        MigrationContext context, IList<(string Type, long EntityId, long? ImageId, string LinkRewrite)> images)
    {
        var settings = context.Settings;
        var result = new ConcurrentDictionary<string, (byte[] Bytes, string Mime, string Error)>();
        var maxBytes = settings.SkipImagesLargerThanMb > 0 ? settings.SkipImagesLargerThanMb * 1024L * 1024L : 0L;
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, settings.ImageDownloadParallelism),
            CancellationToken = context.CancellationToken
        };

        await Parallel.ForEachAsync(images, options, async (image, cancellationToken) =>
        {
            var key = ImageKey(image.Type, image.EntityId, image.ImageId);
            try
            {
                var (bytes, mime, error) = await _services.Source.GetImageAsync(settings, image.Type, image.EntityId,
                    image.ImageId, image.LinkRewrite, maxBytes, cancellationToken);
                result[key] = bytes == null ? (null, null, error ?? "No image data.") : (bytes, mime, null);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                result[key] = (null, null, exception.Message);
            }
        });

        return result;
    }

    /// <summary>
    /// Inserts a picture.
    /// </summary>
    /// <param name="bytes">The picture bytes.</param>
    /// <param name="mime">The MIME type.</param>
    /// <param name="name">The name, used as alt and title text.</param>
    /// <param name="seoFilename">The text the file name is made from.</param>
    protected virtual async Task<Picture> InsertPictureAsync(byte[] bytes, string mime, string name, string seoFilename)
    {
        var fileName = await _services.UrlRecordService.GetSeNameAsync(seoFilename ?? name, true, false);

        return await _services.PictureService.InsertPictureAsync(bytes, mime, fileName, name, name);
    }

    /// <summary>
    /// Downloads the image of a category, manufacturer or supplier and stores it as a picture, once:
    /// a picture mapped in an earlier run is reused.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="imageType">The image type.</param>
    /// <param name="psId">The PrestaShop id of the object.</param>
    /// <param name="idPrefix">The prefix of the map id that tells the owner type.</param>
    /// <param name="name">The name of the object.</param>
    /// <param name="ownerType">The PrestaShop entity type of the object.</param>
    /// <param name="ownerPrestashopId">The staged id of the object.</param>
    /// <param name="ownerNopId">The nopCommerce id of the object.</param>
    /// <param name="linkRewrite">The PrestaShop link rewrite of the object.</param>
    /// <returns>The picture id, 0 when there is none.</returns>
    protected virtual async Task<int> SaveObjectImageAsync(MigrationContext context, string imageType, long psId, string idPrefix,
        string name, PrestashopEntityType ownerType, string ownerPrestashopId, int ownerNopId, string linkRewrite = null)
    {
        if (!await CanDownloadImagesAsync(context))
            return 0;

        var mapId = idPrefix + psId.ToString(CultureInfo.InvariantCulture);
        var map = await _services.MapService.GetAsync(context.StoreId, mapId);
        if (map != null && await _services.PictureService.GetPictureByIdAsync(map.NopEntityId) is { } existing)
            return existing.Id;

        var downloads = await DownloadImagesAsync(context, [(imageType, psId, null, linkRewrite)]);
        var (bytes, mime, error) = downloads[ImageKey(imageType, psId, null)];
        if (bytes == null)
        {
            await WarnAsync(context, $"Cannot download the PrestaShop image of {name}: {error}", ownerType, ownerPrestashopId, ownerNopId);

            return 0;
        }

        var picture = await InsertPictureAsync(bytes, mime, name, linkRewrite ?? name);
        await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.ProductImage, mapId, nameof(Picture),
            picture.Id, context.Run.Id, true, parentNopEntityId: ownerNopId);

        return picture.Id;
    }

    #endregion
}
