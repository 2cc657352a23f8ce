/*
 * Links a migrated product to its pictures, categories, manufacturer and tags, using the
 * association lists in the PrestaShop product row. Each method turns PrestaShop ids into
 * nopCommerce ids through the migration map service. It inserts missing link rows and adjusts the
 * display order of existing ones, so a repeated run reuses earlier work. For pictures, those
 * already mapped are reused and only the rest are downloaded in one batch. New pictures are mapped
 * with the product as parent, which later decides what RemoveMissingPictures may delete.
 */
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    /// <summary>
    /// Returns PrestaShop image id to nopCommerce picture id; images that fail to download or
    /// insert are left out.
    /// </summary>
    protected async Task<IDictionary<long, int>> SaveImagesAsync(MigrationContext context, Product product, JsonElement json)
    {
        var settings = context.Settings;
        var pictures = new Dictionary<long, int>();
        var psProductId = PrestashopJson.Id(json);
        var imageIds = PrestashopJson.AssocIds(json, "images");

        // When images exist but downloading is not possible, an empty result returns before any
        // link or removal work, so existing pictures are untouched.
        if (imageIds.Any() && !await CanDownloadImagesAsync(context))
            return pictures;

        // A missing cover id becomes 0, which matches no image, so every image then gets a
        // numbered position.
        var coverId = PrestashopJson.Long(json, "id_default_image") ?? 0L;
        var linkRewrite = context.Lang(json, "link_rewrite");
        var existingPictures = await _productService.GetProductPicturesByProductIdAsync(product.Id);
        
        var toDownload = new List<(string Type, long EntityId, long? ImageId, string LinkRewrite)>();
        var maps = new Dictionary<long, MigrationMap>();
        foreach (var imageId in imageIds)
        {
            // A map whose picture no longer exists counts as missing, so that image is downloaded
            // again.
            var map = await _services.MapService.GetAsync(context.StoreId, string.Format(PrestashopMigrationDefaults.ProductImageIdFormat, psProductId, imageId));
            maps[imageId] = map;
            var picture = map is null ? null : await _services.PictureService.GetPictureByIdAsync(map.NopEntityId);

            if (picture == null)
                toDownload.Add((EntityTypes.Products, psProductId, imageId, linkRewrite));
            else
                pictures[imageId] = picture.Id;
        }
        
        // All missing images are fetched in one call, and the call is skipped when nothing is
        // missing.
        var downloads = toDownload.Any()
            ? await DownloadImagesAsync(
                context,
                toDownload)
            : new Dictionary<string, (byte[] Bytes, string Mime, string Error)>();

        var order = 1;
        foreach (var imageId in imageIds)
        {
            // The cover takes order 0 without using up a number. For images 7, 9 and 12 with cover
            // 9, the orders are 1, 0 and 2.
            var displayOrder = imageId == coverId ? 0 : order++;
            if (!pictures.TryGetValue(imageId, out var pictureId))
            {
                // An image absent from the download results is treated as a failed download with
                // the error "download missing".
                var download = downloads.TryGetValue(ImageKey(EntityTypes.Products, psProductId, imageId), out var found) ? found : (null, null, "download missing");
                if (download.Bytes == null)
                {
                    await WarnAsync(
                        context,
                        $"Cannot download PrestaShop image {imageId} for product {product.Name}: {download.Error}",
                        PrestashopEntityType.ProductImage,
                        string.Format(PrestashopMigrationDefaults.ProductImageIdFormat, psProductId, imageId),
                        product.Id);
                    continue;
                }

                Picture picture;
                // Insert failures other than cancellation become warnings so that one bad image
                // does not stop the product; cancellation still propagates.
                try 
                { 
                  picture = await InsertPictureAsync(download.Bytes, download.Mime, name: product.Name, seoFilename: product.Name);
                } 
                catch (Exception exception)  when (exception is not OperationCanceledException)        
                {
                    await WarnAsync(
                        context,
                        $"Cannot insert PrestaShop image {imageId} for product {product.Name}: {exception.Message}",
                        PrestashopEntityType.ProductImage,
                        string.Format(PrestashopMigrationDefaults.ProductImageIdFormat, psProductId, imageId),
                        product.Id);
                    continue;
                }

                pictureId = picture.Id;
                pictures[imageId] = pictureId;
                // The product is stored as the map's parent, and the removal step below relies on
                // that parent id.
                await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.ProductImage, string.Format(PrestashopMigrationDefaults.ProductImageIdFormat, psProductId, imageId), EntityTypes.Pictures, pictureId, context.Run.Id, true, parentNopEntityId: product.Id, contentHash: settings.ImageTypeName ?? string.Empty);
            }

            // existingPictures was read before any inserts, so a newly created picture never
            // matches here and gets a new link row.
            var mapping = existingPictures.FirstOrDefault(item => item.PictureId == pictureId);
            if (mapping == null)
            {
                await _productService.InsertProductPictureAsync(new ProductPicture
                {
                    ProductId = product.Id,
                    PictureId = pictureId,
                    DisplayOrder = displayOrder
                });
            }
            else if (mapping.DisplayOrder != displayOrder)
            {
                mapping.DisplayOrder = displayOrder;
                await _productService.UpdateProductPictureAsync(mapping);
            }
        }
        // Unlinks only pictures missing from this run whose map marks them as images of this
        // product; pictures without such a map stay.
        if (settings.RemoveMissingPictures)
        {
            var current = pictures.Values.ToHashSet();
            foreach (var productPicture in existingPictures.Where(item => !current.Contains(item.PictureId)))
            {
                var pictureMap = await _services.MapService.GetByNopIdAsync(context.StoreId, PrestashopEntityType.ProductImage, productPicture.PictureId);
                if (pictureMap == null || pictureMap.ParentNopEntityId != product.Id)
                    continue;

                // The link goes first, then the picture itself, then its map.
                await _productService.DeleteProductPictureAsync(productPicture);
                var picture = await _services.PictureService.GetPictureByIdAsync(productPicture.PictureId);
                if (picture is not null)
                    await _services.PictureService.DeletePictureAsync(picture);
                await _services.MapService.DeleteAsync(pictureMap);
            }
        }

        return pictures;
    }

    protected async Task SaveCategoriesAsync(MigrationContext context, Product product, JsonElement json)
    {
        // If the default category is not in the list, it is added at the front.
        var defaultCategory = PrestashopJson.Long(json, "id_category_default") ?? 0L;
        var categoryIds = PrestashopJson.AssocIds(json, "categories").ToList();
        if (defaultCategory > 0 && !categoryIds.Contains(defaultCategory))
            categoryIds.Insert(0, defaultCategory);
        
        var wanted = new Dictionary<int, int>();
        var position = 1;
        // OrderBy is stable, so the default comes first and the other categories keep their listed
        // order.
        foreach (var categoryId in categoryIds.OrderBy(id => id == defaultCategory ? 0 : 1))
        {
            if (CategoryMigrator.IsTechnicalCategory(context, categoryId))
                continue;

            var nopCategoryId = await _services.MapService.GetNopIdAsync(context.StoreId, PrestashopId.For(EntityTypes.Categories, categoryId));
            // Unmapped categories, with id 0 or below, are skipped, and a second PrestaShop id
            // mapping to the same category keeps the first order.
            if (nopCategoryId <= 0 || wanted.ContainsKey(nopCategoryId))
                continue;

            // With default 5 and list [3, 5, 8], the orders are 5→0, 3→1 and 8→2.
            wanted[nopCategoryId] = categoryId == defaultCategory ? 0 : position++;
        }

        // If no category is mapped, existing links stay unchanged; links to categories no longer
        // listed are never removed.
        if (!wanted.Any())
            return;

        var existing = await _categoryService.GetProductCategoriesByProductIdAsync(product.Id, true);
        foreach (var (categoryId, displayOrder) in wanted)
        {
            var mapping = existing.FirstOrDefault(item => item.CategoryId == categoryId);
            if (mapping == null)
            {
                await _categoryService.InsertProductCategoryAsync(new ProductCategory
                {
                    ProductId = product.Id,
                    CategoryId = categoryId,
                    DisplayOrder = displayOrder,
                    IsFeaturedProduct = false
                });
            }
            else if (context.Settings.OverwriteAdminEditableFields && mapping.DisplayOrder != displayOrder)
            {
                // An existing link's order is rewritten only when OverwriteAdminEditableFields is
                // set.
                mapping.DisplayOrder = displayOrder;
                await _categoryService.UpdateProductCategoryAsync(mapping);
            }
        }
    }

    /// <summary>
    /// Adds a link to the product's single PrestaShop manufacturer if it is missing; other
    /// manufacturer links are never changed or removed.
    /// </summary>
    protected async Task SaveManufacturerAsync(MigrationContext context, Product product, JsonElement json)
    {
        var psManufacturerId = PrestashopJson.Long(json, "id_manufacturer") ?? 0L;
        if (psManufacturerId <= 0)
            return;

        var manufacturerId = await _services.MapService.GetNopIdAsync(context.StoreId, PrestashopId.For(EntityTypes.Manufacturers, psManufacturerId));
        if (manufacturerId == 0)
        {
            // The warning goes through WarnOnceAsync under a fixed key rather than once for each
            // product.
            await WarnOnceAsync(context, "MissingManufacturerReferences", "Some products reference PrestaShop manufacturers that were not migrated.");
            return;
        }

        var mappings = await _manufacturerService.GetProductManufacturersByProductIdAsync(product.Id, true);
        if (mappings.Any(item => item.ManufacturerId == manufacturerId))
            return;

        await _manufacturerService.InsertProductManufacturerAsync(new ProductManufacturer
        {
            ProductId = product.Id,
            ManufacturerId = manufacturerId,
            IsFeaturedProduct = false,
            DisplayOrder = 0
        });
    }

    protected async Task SaveTagsAsync(MigrationContext context, Product product, JsonElement json, bool isNew)
    {
        var tagIds = PrestashopJson.AssocIds(json, EntityTypes.Tags);
        // A new product without tags needs no work, but an existing one continues with an empty
        // list so its tags get cleared.
        if (!tagIds.Any() && isNew)
            return;

        // The tag table is loaded only when the product lists tags.
        var tags = tagIds.Any()
            ? await GetTagsAsync(context)
            : new Dictionary<long, (string Name, long LanguageId)>();
        var allNames = tagIds
            .Where(tags.ContainsKey)
            .Select(id => tags[id])
            .ToList();
        // Names in the default PrestaShop language are preferred; other languages are used only
        // when none match.
        var defaultLanguageNames = allNames
            .Where(tag => tag.LanguageId == context.DefaultPsLanguageId)
            .ToList();
        // Names are trimmed, cut to 400 characters and stripped of empty entries, and duplicates
        // that differ only in case keep the first spelling.
        var names = (defaultLanguageNames.Any() ? defaultLanguageNames : allNames)
            .Select(tag => CommonHelper.EnsureMaximumLength(tag.Name?.Trim(), 400))
            .Where(name => !string.IsNullOrEmpty(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Existing products are always updated, even with no names, so tags removed in PrestaShop
        // also disappear here.
        if (names.Any() || !isNew)
            await _productTagService.UpdateProductTagsAsync(product, names);
    }
}
