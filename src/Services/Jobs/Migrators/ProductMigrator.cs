/*
 * Reads PrestaShop products page by page and stages each product as a row, followed by its
 * combination, stock, specific-price and customization-field rows as the settings allow. Before a
 * staged batch is processed, PrepareBatchAsync loads that batch's child rows into _children, looks
 * up mappings for the products, their children and their images in one call, and fills
 * _attachments. GetChildren reads only what PrepareBatchAsync stored, so it must run after it for
 * the same batch. The PrestaShop tags and the customization product attribute are each computed
 * once per MigrationContext and reused for the rest of the run.
 */
using System.Globalization;
using System.Text.Json;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Media;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates PrestaShop products together with their image, attribute-combination, tier-price, stock
/// and customization-field rows.
/// </summary>
public partial class ProductMigrator : EntityMigratorBase
{
    #region Fields

    /// <summary>Context bag key of the PrestaShop tags read once per run.</summary>
    protected const string CacheKeyTags = "ProductMigrator.Tags";

    /// <summary>Context bag key of the product attribute that carries customization fields.</summary>
    protected const string CacheKeyCustomizationAttribute = "ProductMigrator.CustomizationAttribute";

    /// <summary>Context bag key of the specific prices skipped per reason.</summary>
    protected const string SkippedSpecificPricesKey = "skipped_specific_prices";

    protected readonly CatalogSettings _catalogSettings;
    protected readonly ICategoryService _categoryService;
    protected readonly IDownloadService _downloadService;
    protected readonly IManufacturerService _manufacturerService;
    protected readonly IProductAttributeParser _productAttributeParser;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly IProductTagService _productTagService;
    protected readonly IProductTemplateService _productTemplateService;
    protected readonly ISpecificationAttributeService _specificationAttributeService;
    protected readonly TaxSettings _taxSettings;

    /// <summary>
    /// Child staging rows keyed by parent product id as an invariant-culture string; the whole
    /// dictionary is replaced at each PrepareBatchAsync call.
    /// </summary>
    protected Dictionary<string, List<MigrationStaging>> _children = [];
    /// <summary>
    /// Attachment JSON keyed by PrestaShop attachment id; it is reset per batch and stays empty
    /// when attachment import is off, nothing can be read, or the read fails.
    /// </summary>
    protected Dictionary<long, JsonElement> _attachments = [];

    #endregion

    #region Ctor

    public ProductMigrator(MigrationServices services,
        CatalogSettings catalogSettings,
        ICategoryService categoryService,
        IDownloadService downloadService,
        IManufacturerService manufacturerService,
        IProductAttributeParser productAttributeParser,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IProductTagService productTagService,
        IProductTemplateService productTemplateService,
        ISpecificationAttributeService specificationAttributeService,
        TaxSettings taxSettings)
        : base(services)
    {
        _catalogSettings = catalogSettings;
        _categoryService = categoryService;
        _downloadService = downloadService;
        _manufacturerService = manufacturerService;
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _productTagService = productTagService;
        _productTemplateService = productTemplateService;
        _specificationAttributeService = specificationAttributeService;
        _taxSettings = taxSettings;
    }

    #endregion

    #region Extraction

    /// <summary>
    /// Flattens a page of PrestaShop products plus their child rows into staging rows.
    /// </summary>
    protected async Task<IList<MigrationStaging>> FlattenPageAsync(MigrationContext context,
        IList<JsonElement> items)
    {
        var settings = context.Settings;

        // Each product row gets its position in the page as sort order and no parent.
        var rows = items.Select((item, index) => NewRow(context, PrestashopEntityType.Product,
                PrestashopId.For(PrestashopEntityType.Product, item.Id()), null, index, item.GetRawText()))
            .ToList();

        // Ids are formatted with the invariant culture so they are plain digits, e.g. 1234 and
        // never "1,234", when used as id_product filter values.
        var productIds = items.Select(item => item.Id().ToString(CultureInfo.InvariantCulture)).ToList();

        if (settings.ImportCombinations)
            rows.AddRange(await ExtractChildrenAsync(context, PrestashopEntityName.ProductAttributes,
                PrestashopDisplayFields.IdProduct, productIds, PrestashopEntityType.Combination,
                GetParentProductId));

        // Stock rows are extracted whatever the settings, ordered by product attribute id with a
        // missing value counted as 0, so rows with attribute ids 12, 0 and 7 come out as 0, 7, 12
        // and the product-level row comes first.
        rows.AddRange(await ExtractChildrenAsync(context, PrestashopEntityName.StockAvailables,
            PrestashopDisplayFields.IdProduct, productIds, PrestashopEntityType.StockAvailable,
            GetParentProductId,
            customSortOrder: stock => stock.Int(PrestashopDisplayFields.ProductAttributeId) ?? 0));

        if (settings.ImportSpecificPrices)
            rows.AddRange(await ExtractChildrenAsync(context, PrestashopEntityName.SpecificPrices,
                PrestashopDisplayFields.IdProduct, productIds, PrestashopEntityType.SpecificPrice,
                GetParentProductId));

        // The Any check avoids a customization-field request when no product on the page is
        // customizable, and only customizable products are included in the filter.
        if (settings.ImportCustomizationFields
            && items.Any(item => item.Bool(PrestashopDisplayFields.Customizable)))
        {
            rows.AddRange(await ExtractChildrenAsync(context, PrestashopEntityName.CustomizationFields,
                PrestashopDisplayFields.IdProduct,
                items.Where(item => item.Bool(PrestashopDisplayFields.Customizable))
                    .Select(item => item.Id().ToString(CultureInfo.InvariantCulture)),
                PrestashopEntityType.CustomizationField,
                GetParentProductId));
        }

        // Product rows come first, followed by child rows grouped by entity type in the order
        // requested above.
        return rows;
    }

    protected async Task PrepareBatchAsync(MigrationContext context,
        IList<MigrationStaging> batch)
    {
        // GetChildren depends on this assignment, so rows of the previous batch are no longer
        // reachable afterwards.
        _children = await GetChildrenOfBatchAsync(context, batch);

        var products = batch.Select(row => PrestashopJson.Parse(row.Json)).ToList();

        // Stock rows are left out; the image identifiers are composite keys built from the product
        // id and image id, so the same image id under two products gives two distinct keys.
        var identifiers = batch.Select(row => row.PrestashopId)
            .Concat(_children.Values.SelectMany(list => list)
                .Where(row => row.EntityType is PrestashopEntityType.Combination
                    or PrestashopEntityType.SpecificPrice or PrestashopEntityType.CustomizationField)
                .Select(row => row.PrestashopId))
            .Concat(products.SelectMany(product => PrestashopJson
                .AssocIds(product, PrestashopChildNodeNames.Images)
                .Select(imageId =>
                    string.Format(PrestashopMigrationDefaults.ProductImageIdFormat, product.Id(), imageId))));

        // Looks up all collected mappings in a single call; the result is not kept by this method.
        await _services.MapService.GetManyAsync(context.StoreId, identifiers);

        // Cleared before any check so attachments of the previous batch can never be matched to
        // this batch.
        _attachments = [];

        if (context.Settings.ImportAttachments)
        {
            // Non-positive ids are dropped and ids shared between products are collapsed, e.g.
            // lists [3, 0] and [3, 5] give [3, 5].
            var attachmentIds = products
                .SelectMany(product => PrestashopJson.AssocIds(product, PrestashopChildNodeNames.Attachments))
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            // No request is sent when the batch has no attachment ids or CanReadAsync refuses
            // access to attachments.
            if (attachmentIds.Any() && await CanReadAsync(context,
                    PrestashopEntityName.Attachments, "product attachments"))
            {
                try
                {
                    foreach (var attachment in await _services.Source.GetByIdsAsync(context.Settings,
                        PrestashopEntityName.Attachments, attachmentIds, context.CancellationToken))
                    {
                        _attachments[attachment.Id()] = attachment;
                    }
                }
                catch (PrestashopApiException exception)
                {
                    // The failure becomes a single warning and the batch continues; _attachments
                    // keeps only the entries added before the exception.
                    await WarnOnceAsync(context, PrestashopEntityName.Attachments,
                        $"Products will be imported without their attachments. " +
                        $"PrestaShop returned: {exception.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Returns the child staging rows of a single product.
    /// </summary>
    protected IList<JsonElement> GetChildren(string productId, PrestashopEntityType entityType)
    {
        // A product with no staged children yields an empty list instead of an error.
        if (!_children.TryGetValue(productId, out var list))
            return [];

        // Rows are filtered by type and ordered by sort order, with Id breaking ties so equal sort
        // orders still come out in a stable order; each row's JSON is parsed afresh on every call.
        return list.Where(row => row.EntityType == entityType)
            .OrderBy(row => row.SortOrder).ThenBy(row => row.Id)
            .Select(row => PrestashopJson.Parse(row.Json)).ToList();
    }

    protected async Task<Dictionary<long, (string Name, long LanguageId)>> GetTagsAsync(
        MigrationContext context)
    {
        // The factory runs only the first time in a context; later calls return the same
        // dictionary, even when it is empty.
        return await context.GetOrAddAsync(CacheKeyTags, async () =>
        {
            var tags = new Dictionary<long, (string Name, long LanguageId)>();

            // When tags cannot be read, the empty dictionary is what gets cached for the run.
            if (!await CanReadAsync(context, PrestashopEntityName.Tags, "product tags"))
                return tags;

            try
            {
                foreach (var tag in await _services.Source.GetAllAsync(context.Settings,
                             PrestashopEntityName.Tags, cancellationToken: context.CancellationToken))
                {
                    // A repeated tag id overwrites the earlier entry, and a missing language id is
                    // stored as 0.
                    tags[tag.Id()] = (tag.Str(PrestashopDisplayFields.Name), tag.Long(PrestashopDisplayFields.IdLang) ?? 0);
                }
            }
            catch (PrestashopApiException exception)
            {
                // Tags read before the failure stay in the dictionary and are cached as they are.
                await WarnOnceAsync(context, PrestashopEntityName.Tags,
                    $"Product tags will be imported without their names. " +
                    $"PrestaShop returned: {exception.Message}");
            }

            return tags;
        });
    }

    /// <summary>
    /// Returns the single product attribute that carries the per-product customization fields,
    /// creating it on first use.
    /// </summary>
    protected async Task<ProductAttribute> GetCustomizationAttributeAsync(MigrationContext context)
    {
        // Cached per context, so the lookups and the possible insert below happen at most once per
        // run.
        return await context.GetOrAddAsync(CacheKeyCustomizationAttribute, async () =>
        {
            // The stored mapping is tried first; a mapping whose attribute no longer exists falls
            // through to the name search.
            var map = await _services.MapService.GetAsync(context.StoreId,
                PrestashopMigrationDefaults.CustomizationAttributeId);

            var attribute = map is null ? null
                : await _productAttributeService.GetProductAttributeByIdAsync(map.NopEntityId);

            if (attribute is not null)
                return attribute;

            var name = PrestashopMigrationDefaults.CustomizationAttributeName;
            var existing = await _productAttributeService.GetAllProductAttributesAsync(name);

            // The name match ignores case, so an attribute whose name differs from the default
            // only in letter case is reused rather than duplicated.
            attribute = existing.FirstOrDefault(item =>
                string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));

            // Records whether this run inserted the attribute, which is passed to SaveAsync along
            // with the mapping.
            var created = attribute is null;

            if (attribute is null)
            {
                attribute = new ProductAttribute
                {
                    Name = name,
                    Description = "Created by the PrestaShop migration toolkit to carry per-product "
                                  + "customization fields."
                };

                await _productAttributeService.InsertProductAttributeAsync(attribute);
            }

            // The mapping is saved both for a reused and for a newly created attribute, so the
            // mapping lookup above can find it in a later run.
            await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.CustomizationField,
                PrestashopMigrationDefaults.CustomizationAttributeId, NopEntityName.ProductAttribute,
                attribute.Id, context.Run.Id, created,
                handle: name);

            return attribute;
        });
    }

    #endregion

    #region Properties

    /// <inheritdoc />
    public override MigrationStepType StepType => MigrationStepType.Products;

    #endregion

    #region Methods

    public override async Task ExtractAsync(MigrationContext context)
    {
        // Must run before paging; EndExtractAsync below closes the step with the total returned by
        // ExtractPagedAsync.
        await BeginExtractAsync(context);

        // Clamps the configured page size to the range from 1 to MaxHeavyPageSize, e.g. a setting
        // of 0 becomes 1 and a value above the cap becomes the cap.
        var pageSize = Math.Min(Math.Max(context.Settings.PageSize, 1),
            PrestashopMigrationDefaults.MaxHeavyPageSize);

        // Each fetched page is passed to FlattenPageAsync, which adds the child rows for that
        // page's products.
        var total = await ExtractPagedAsync(context, PrestashopEntityName.Products,
            MigrationSettingsService.BuildProductsFilters(context.Settings), null, pageSize,
            items => FlattenPageAsync(context, items));

        await EndExtractAsync(context, total);
    }

    #endregion
}
