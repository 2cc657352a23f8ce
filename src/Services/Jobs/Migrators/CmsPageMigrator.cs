/*
 * Copies PrestaShop CMS pages into nopCommerce topics in two phases: the extract pages through the
 * "cms" resource and stages each item's raw JSON, and the load feeds those staged rows to
 * LoadPageAsync. The load looks up the migration map by PrestaShop id, skips inactive pages or
 * those ShouldUpdate rejects, and can take over an unmapped topic with a matching system name. It
 * then writes the topic, its slug, localized fields and store mapping, and finally the map entry
 * with content hash and update date, which later runs use to choose between update and skip.
 */
using System.Globalization;
using System.Text.Json;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Topics;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates PrestaShop CMS pages as NopCommerce topics.
///
/// The extract stores the raw JSON of each CMS page. The load maps titles, seoUrl,
/// HTML body, meta fields and the active flag onto a Topic.
/// </summary>
public class CmsPageMigrator : TopicMigratorBase
{
    public CmsPageMigrator(
        MigrationServices services,
        IRepository<Topic> topicRepository,
        ITopicService topicService,
        ITopicTemplateService topicTemplateService)
        : base(services, topicRepository, topicService, topicTemplateService)
    {
    }

    public override MigrationStepType StepType => MigrationStepType.CmsPages;

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        // Keeps the page size within 1 and MaxPageSize, so a setting of 0 becomes 1 and one above
        // the maximum becomes the maximum.
        var limit = Math.Clamp(context.Settings.PageSize, 1, PrestashopMigrationDefaults.MaxPageSize);
        // Rows are keyed by "cms" plus the item id; index is the position within the items handed
        // to toRows.
        var extracted = await ExtractPagedAsync(
            context,
            resource: "cms",
            filters: null,
            sort: null,
            pageSize: limit,
            toRows: items => Task.FromResult<IList<MigrationStaging>>(items
                .Select((item, index) => NewRow(context, PrestashopEntityType.CmsPage,
                    PrestashopId.For("cms", PrestashopJson.Id(item)),
                    index: index,
                    raw: item.GetRawText()))
                .ToList()));

        await EndExtractAsync(context, extracted);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        await LoadRootsAsync(context, new[] { PrestashopEntityType.CmsPage },
            batchSize: PrestashopMigrationDefaults.LoadBatchDefault, loadRow: (row, json) => LoadPageAsync(context, row, json));
    }

    protected async Task<LoadResult> LoadPageAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        var prestaId = PrestashopJson.Id(json);

        // A missing "active" flag counts as true, so such pages are imported and published.
        var active = PrestashopJson.Bool(json, "active", true);
        if (!active && !settings.ImportInactiveCmsPages)
            return LoadResult.Skipped("inactive CMS page");

        var seoUrl = context.Lang(json, "seoUrl")?.Trim();
        var title = HtmlHelper.SingleLine(context.Lang(json, "title"));
        // Title fallback, for example: an empty title with seoUrl "about-us" gives "about-us", and
        // a null seoUrl with id 7 gives "cms-7".
        if (string.IsNullOrEmpty(title))
            title = seoUrl ?? $"cms-{prestaId}";
        title = CommonHelper.EnsureMaximumLength(title, 400);
        var lastUpdateUtc = context.PsDate(json, "lastUpdateDate");
        // Hash of the staged JSON, passed to ShouldUpdate and stored in the map so a later run can
        // tell whether the page changed.
        var contentHash = MigrationMapService.GetContentHash(row.Json);

        var map = await _services.MapService.GetAsync(context.StoreId, row.PrestashopId);
        // If the mapped topic no longer exists, topic is null while map is not, so the page is
        // created again without the takeover lookup.
        var topic = map != null ? await _topicService.GetTopicByIdAsync(map.NopEntityId) : null;

        // Skipping is only possible when an existing topic was found; every other case goes on to
        // insert or update.
        if (topic != null && !ShouldUpdate(context, map, lastUpdateUtc, contentHash))
            return LoadResult.Skipped(nopEntityId: topic.Id);

        // Uses seoUrl, or the id in invariant culture, so the name is the same whatever the server
        // culture.
        var systemName = $"{PrestashopMigrationDefaults.CmsTopicSystemNamePrefix}{seoUrl ?? prestaId.ToString(CultureInfo.InvariantCulture)}";
        if (map == null)
        {
            // No map yet: an existing topic with the same system name is taken over instead of creating a duplicate.
            var unmapped = await GetUnmappedTopicAsync(systemName);
            if (unmapped != null)
            {
                await LogAsync(context, MigrationLogLevel.Info,
                    $"CMS page '{title}' is imported into topic '{unmapped.SystemName}', which already exists.",
                    entityType: PrestashopEntityType.CmsPage, prestashopId: row.PrestashopId, nopEntityId: unmapped.Id);
            }
            topic = unmapped;
        }

        var sanitize = settings.SanitizeHtml;
        var shopUrl = context.Shop?.StoreUrl ?? MigrationSettingsService.NormalizeStoreUrl(settings.StoreUrl);

        // Sanitizes only when the setting asks for it, then makes relative URLs absolute against
        // the shop URL; the main body and every localized body go through the same steps.
        string Sanitize(string? html) => HtmlHelper.AbsolutizeUrls(HtmlHelper.Sanitize(html, sanitize), shopUrl);

        // Taken before the ??= below, so it still records whether a topic was found or taken over.
        var isNew = topic == null;
        var metaTitle = context.Lang(json, "metaTitle")?.Trim();

        topic ??= new Topic
        {
            AccessibleWhenStoreClosed = false,
            IsPasswordProtected = false,
            SubjectToAcl = false,
            AvailableStartDateTimeUtc = null,
            AvailableEndDateTimeUtc = null,
        };

        // System name and template are set only on creation, so an existing or taken-over topic
        // keeps its own.
        if (isNew)
            topic.SystemName = await GetUniqueSystemNameAsync(systemName);

        if (isNew)
            topic.TopicTemplateId = await GetTopicTemplateIdAsync(context);

        // Admin editable fields
        if (isNew || settings.OverwriteAdminEditableFields)
        {
            // On updates these keep the values an admin may have changed, unless
            // OverwriteAdminEditableFields is set.
            topic.Published = active;
            topic.DisplayOrder = PrestashopJson.Int(json, "displayOrder") ?? 0;
            topic.IncludeInSitemap = PrestashopJson.Bool(json, "indexation", true);
        }

        topic.Title = title;
        topic.Body = Sanitize(context.Lang(json, "content"));
        // An empty meta title falls back to the page title.
        topic.MetaTitle = CommonHelper.EnsureMaximumLength(
            string.IsNullOrEmpty(metaTitle) ? title : metaTitle!,
            400);
        topic.MetaDescription = context.Lang(json, "metaDescription");
        topic.MetaKeywords = CommonHelper.EnsureMaximumLength(
            context.Lang(json, "metaKeywords"), 400);
        topic.LimitedToStores = settings.LimitToTargetStore;

        if (isNew)
        {
            // Inserting first gives the topic its Id, and mapping it at once leaves it linked to
            // the page even if a later step throws.
            await _topicService.InsertTopicAsync(topic);
            await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.CmsPage, row.PrestashopId,
                nameof(Topic), topic.Id, context.Run.Id, true, handle: seoUrl ?? string.Empty);
        }
        else
        {
            await _topicService.UpdateTopicAsync(topic);
        }

        // The slug is rebuilt when the topic is new, when overwriting is allowed, or when it has
        // no active slug at all.
        if (isNew || settings.OverwriteAdminEditableFields || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(topic.Id, nameof(Topic))))
        {
            await _services.SlugHelper.EnsureSlugAsync(topic, seoUrl, title);
        }

        // Localisation
        await _services.LocalizedHelper.SaveAllLanguagesAsync(context, topic, json,
            (t => t.Title, "title", value => CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(value), 400)),
            (t => t.Body, "content", Sanitize),
            (t => t.MetaDescription, "metaDescription", null),
            (t => t.MetaKeywords, "metaKeywords", value => CommonHelper.EnsureMaximumLength(value, 400)));

        // Meta title is saved per language outside the tuple list above because, for each
        // language, a blank value falls back to that language's title.
        foreach (var (psLanguageId, language) in LocalizedHelper.GetTranslationLanguages(context))
        {
            var localizedMetaTitle = PrestashopJson.Lang(json, "metaTitle", psLanguageId);
            if (string.IsNullOrWhiteSpace(localizedMetaTitle))
                localizedMetaTitle = PrestashopJson.Lang(json, "title", psLanguageId);

            await _services.LocalizedHelper.SaveValueAsync(topic, t => t.MetaTitle, localizedMetaTitle, language.Id,
                value => CommonHelper.EnsureMaximumLength(value, 400));
        }

        await _services.LocalizedHelper.SaveAllSlugsAsync(context, topic, json, "seoUrl", "title");
        await SaveStoreMappingAsync(context, topic);

        // Logged so the operator sees why the imported topic stays hidden.
        if (!active)
        {
            await LogAsync(context, MigrationLogLevel.Info,
                $"CMS page '{title}' was set unpublished; the storefront topic will stay hidden until it is enabled.",
                entityType: PrestashopEntityType.CmsPage, prestashopId: row.PrestashopId, nopEntityId: topic.Id);
        }

        var info = new System.Text.Json.Nodes.JsonObject
        {
            ["id_cms"] = PrestashopJson.Long(json, "id_cms"),
            ["systemName"] = topic.SystemName,
        };

        // Saves the map again with hash, update date and extra info; createdByPlugin keeps an
        // existing map's flag, and a topic taken over without a map gets false because isNew is
        // false.
        await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.CmsPage, row.PrestashopId,
            nameof(Topic), topic.Id, context.Run.Id, createdByPlugin: map?.CreatedByPlugin ?? isNew,
            handle: seoUrl ?? string.Empty, prestashopUpdatedAtUtc: lastUpdateUtc,
            contentHash: contentHash, extraJson: info.ToJsonString());

        return isNew ? LoadResult.Inserted(topic.Id) : LoadResult.Updated(topic.Id);
    }
}
