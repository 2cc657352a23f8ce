// Stand-in for nopCommerce (Nop.Services.Catalog): categories, manufacturers, templates, products and
// their pictures, related products, tier prices, stock history, attributes, combinations, tags and
// specification attributes.
using System.Net;
using System.Xml.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Discounts;
using Nop.Data;

namespace Nop.Services.Catalog;

public interface IProductTemplateService
{
    Task<IList<ProductTemplate>> GetAllProductTemplatesAsync();
}

public class ProductTemplateService : IProductTemplateService
{
    private readonly IRepository<ProductTemplate> _productTemplateRepository;

    public ProductTemplateService(IRepository<ProductTemplate> productTemplateRepository)
    {
        _productTemplateRepository = productTemplateRepository;
    }

    public async Task<IList<ProductTemplate>> GetAllProductTemplatesAsync() =>
        await _productTemplateRepository.Table.OrderBy(t => t.DisplayOrder).ThenBy(t => t.Id).ToListAsync();
}

public interface ICategoryTemplateService
{
    Task<IList<CategoryTemplate>> GetAllCategoryTemplatesAsync();
}

public class CategoryTemplateService : ICategoryTemplateService
{
    private readonly IRepository<CategoryTemplate> _categoryTemplateRepository;

    public CategoryTemplateService(IRepository<CategoryTemplate> categoryTemplateRepository)
    {
        _categoryTemplateRepository = categoryTemplateRepository;
    }

    public async Task<IList<CategoryTemplate>> GetAllCategoryTemplatesAsync() =>
        await _categoryTemplateRepository.Table.OrderBy(t => t.DisplayOrder).ThenBy(t => t.Id).ToListAsync();
}

public interface IManufacturerTemplateService
{
    Task<IList<ManufacturerTemplate>> GetAllManufacturerTemplatesAsync();
}

public class ManufacturerTemplateService : IManufacturerTemplateService
{
    private readonly IRepository<ManufacturerTemplate> _manufacturerTemplateRepository;

    public ManufacturerTemplateService(IRepository<ManufacturerTemplate> manufacturerTemplateRepository)
    {
        _manufacturerTemplateRepository = manufacturerTemplateRepository;
    }

    public async Task<IList<ManufacturerTemplate>> GetAllManufacturerTemplatesAsync() =>
        await _manufacturerTemplateRepository.Table.OrderBy(t => t.DisplayOrder).ThenBy(t => t.Id).ToListAsync();
}

public interface ICategoryService
{
    Task<Category> GetCategoryByIdAsync(int categoryId);
    Task InsertCategoryAsync(Category category);
    Task UpdateCategoryAsync(Category category);
    Task DeleteCategoryAsync(Category category);
    Task<IList<Category>> GetAllCategoriesAsync(int storeId = 0, bool showHidden = false);
    Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false);
    Task InsertProductCategoryAsync(ProductCategory productCategory);
    Task UpdateProductCategoryAsync(ProductCategory productCategory);
}

public class CategoryService : ICategoryService
{
    private readonly IRepository<Category> _categoryRepository;
    private readonly IRepository<ProductCategory> _productCategoryRepository;

    public CategoryService(IRepository<Category> categoryRepository, IRepository<ProductCategory> productCategoryRepository)
    {
        _categoryRepository = categoryRepository;
        _productCategoryRepository = productCategoryRepository;
    }

    public Task<Category> GetCategoryByIdAsync(int categoryId) => _categoryRepository.GetByIdAsync(categoryId);

    public Task InsertCategoryAsync(Category category) => _categoryRepository.InsertAsync(category);

    public Task UpdateCategoryAsync(Category category) => _categoryRepository.UpdateAsync(category);

    /// <summary>Marks the category deleted.</summary>
    public Task DeleteCategoryAsync(Category category)
    {
        // Only the flag is set here. nopCommerce's DeleteCategoryAsync also sets ParentCategoryId
        // to 0 on each subcategory of the deleted category.
        category.Deleted = true;
        return _categoryRepository.UpdateAsync(category);
    }

    /// <summary>
    /// storeId is ignored and no ACL filter is applied, so the list stays in parent id, display
    /// order and id order. nopCommerce applies store mapping, and ACL when showHidden is false. It
    /// then sorts the list into tree order, with each category followed by its subcategories.
    /// </summary>
    public async Task<IList<Category>> GetAllCategoriesAsync(int storeId = 0, bool showHidden = false) =>
        await _categoryRepository.Table
            .Where(c => !c.Deleted && (showHidden || c.Published))
            .OrderBy(c => c.ParentCategoryId).ThenBy(c => c.DisplayOrder).ThenBy(c => c.Id)
            .ToListAsync();

    /// <summary>
    /// With showHidden false, nopCommerce also drops mappings whose category the current customer's
    /// roles or the current store may not see. This stub checks only Deleted and Published.
    /// </summary>
    public async Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false)
    {
        var query = from pc in _productCategoryRepository.Table
                    join c in _categoryRepository.Table on pc.CategoryId equals c.Id
                    where pc.ProductId == productId && !c.Deleted && (showHidden || c.Published)
                    orderby pc.DisplayOrder, pc.Id
                    select pc;
        return await query.ToListAsync();
    }

    public Task InsertProductCategoryAsync(ProductCategory productCategory) => _productCategoryRepository.InsertAsync(productCategory);

    public Task UpdateProductCategoryAsync(ProductCategory productCategory) => _productCategoryRepository.UpdateAsync(productCategory);
}

public interface IManufacturerService
{
    Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId);
    Task InsertManufacturerAsync(Manufacturer manufacturer);
    Task UpdateManufacturerAsync(Manufacturer manufacturer);
    Task DeleteManufacturerAsync(Manufacturer manufacturer);
    Task<IPagedList<Manufacturer>> GetAllManufacturersAsync(string manufacturerName = "", int storeId = 0, int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false);
    Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false);
    Task InsertProductManufacturerAsync(ProductManufacturer productManufacturer);
}

public class ManufacturerService : IManufacturerService
{
    private readonly IRepository<Manufacturer> _manufacturerRepository;
    private readonly IRepository<ProductManufacturer> _productManufacturerRepository;

    public ManufacturerService(IRepository<Manufacturer> manufacturerRepository, IRepository<ProductManufacturer> productManufacturerRepository)
    {
        _manufacturerRepository = manufacturerRepository;
        _productManufacturerRepository = productManufacturerRepository;
    }

    public Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId) => _manufacturerRepository.GetByIdAsync(manufacturerId);

    public Task InsertManufacturerAsync(Manufacturer manufacturer) => _manufacturerRepository.InsertAsync(manufacturer);

    public Task UpdateManufacturerAsync(Manufacturer manufacturer) => _manufacturerRepository.UpdateAsync(manufacturer);

    /// <summary>Marks the manufacturer deleted.</summary>
    public Task DeleteManufacturerAsync(Manufacturer manufacturer)
    {
        manufacturer.Deleted = true;
        return _manufacturerRepository.UpdateAsync(manufacturer);
    }

    /// <summary>
    /// storeId is ignored and no ACL filter is applied here. nopCommerce limits the list by store
    /// mapping, and by the customer's roles when showHidden is false.
    /// </summary>
    public Task<IPagedList<Manufacturer>> GetAllManufacturersAsync(string manufacturerName = "", int storeId = 0, int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false) =>
        _manufacturerRepository.GetAllPagedAsync(query => query
            .Where(m => !m.Deleted && (showHidden || m.Published))
            .Where(m => string.IsNullOrEmpty(manufacturerName) || m.Name.Contains(manufacturerName))
            .OrderBy(m => m.DisplayOrder).ThenBy(m => m.Id), pageIndex, pageSize);

    /// <summary>
    /// The ACL and store checks that nopCommerce makes when showHidden is false are not made here,
    /// as with categories.
    /// </summary>
    public async Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false)
    {
        var query = from pm in _productManufacturerRepository.Table
                    join m in _manufacturerRepository.Table on pm.ManufacturerId equals m.Id
                    where pm.ProductId == productId && !m.Deleted && (showHidden || m.Published)
                    orderby pm.DisplayOrder, pm.Id
                    select pm;
        return await query.ToListAsync();
    }

    public Task InsertProductManufacturerAsync(ProductManufacturer productManufacturer) => _productManufacturerRepository.InsertAsync(productManufacturer);
}

public interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);
    Task<Product> GetProductBySkuAsync(string sku);
    Task InsertProductAsync(Product product);
    Task UpdateProductAsync(Product product);
    Task DeleteProductAsync(Product product);
    Task<IList<ProductPicture>> GetProductPicturesByProductIdAsync(int productId);
    Task InsertProductPictureAsync(ProductPicture productPicture);
    Task UpdateProductPictureAsync(ProductPicture productPicture);
    Task DeleteProductPictureAsync(ProductPicture productPicture);
    Task<IList<RelatedProduct>> GetRelatedProductsByProductId1Async(int productId1, bool showHidden = false);
    Task InsertRelatedProductAsync(RelatedProduct relatedProduct);
    Task<IList<TierPrice>> GetTierPricesByProductAsync(int productId);
    Task<TierPrice> GetTierPriceByIdAsync(int tierPriceId);
    Task InsertTierPriceAsync(TierPrice tierPrice);
    Task UpdateTierPriceAsync(TierPrice tierPrice);
    Task DeleteTierPriceAsync(TierPrice tierPrice);
    /// <summary>
    /// This stub's implementation stores an entry even when quantityAdjustment is 0, where
    /// nopCommerce returns without storing one.
    /// </summary>
    Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity, int warehouseId = 0, string message = "", int? combinationId = null);
    Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "");
    Task<DiscountProductMapping> GetDiscountAppliedToProductAsync(int productId, int discountId);
    Task InsertDiscountProductMappingAsync(DiscountProductMapping discountProductMapping);
}

public class ProductService : IProductService
{
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<ProductPicture> _productPictureRepository;
    private readonly IRepository<RelatedProduct> _relatedProductRepository;
    private readonly IRepository<TierPrice> _tierPriceRepository;
    private readonly IRepository<StockQuantityHistory> _stockQuantityHistoryRepository;
    private readonly IRepository<ProductAttributeCombination> _combinationRepository;
    private readonly IProductAttributeParser _productAttributeParser;
    private readonly IRepository<DiscountProductMapping> _discountProductMappingRepository;

    public ProductService(IRepository<Product> productRepository,
        IRepository<ProductPicture> productPictureRepository,
        IRepository<RelatedProduct> relatedProductRepository,
        IRepository<TierPrice> tierPriceRepository,
        IRepository<StockQuantityHistory> stockQuantityHistoryRepository,
        IRepository<ProductAttributeCombination> combinationRepository,
        IProductAttributeParser productAttributeParser,
        IRepository<DiscountProductMapping> discountProductMappingRepository)
    {
        _discountProductMappingRepository = discountProductMappingRepository;
        _productRepository = productRepository;
        _productPictureRepository = productPictureRepository;
        _relatedProductRepository = relatedProductRepository;
        _tierPriceRepository = tierPriceRepository;
        _stockQuantityHistoryRepository = stockQuantityHistoryRepository;
        _combinationRepository = combinationRepository;
        _productAttributeParser = productAttributeParser;
    }

    public Task<Product> GetProductByIdAsync(int productId) => _productRepository.GetByIdAsync(productId);

    public Task<DiscountProductMapping> GetDiscountAppliedToProductAsync(int productId, int discountId) =>
        _discountProductMappingRepository.Table.FirstOrDefaultAsync(m => m.EntityId == productId && m.DiscountId == discountId);

    public Task InsertDiscountProductMappingAsync(DiscountProductMapping discountProductMapping) =>
        _discountProductMappingRepository.InsertAsync(discountProductMapping);

    public async Task<Product> GetProductBySkuAsync(string sku)
    {
        if (string.IsNullOrEmpty(sku))
            return null;
        sku = sku.Trim();
        return await _productRepository.Table.Where(p => !p.Deleted && p.Sku == sku).OrderBy(p => p.Id).FirstOrDefaultAsync();
    }

    public Task InsertProductAsync(Product product) => _productRepository.InsertAsync(product);

    public Task UpdateProductAsync(Product product) => _productRepository.UpdateAsync(product);

    /// <summary>Marks the product deleted.</summary>
    public Task DeleteProductAsync(Product product)
    {
        product.Deleted = true;
        return _productRepository.UpdateAsync(product);
    }

    public async Task<IList<ProductPicture>> GetProductPicturesByProductIdAsync(int productId) =>
        await _productPictureRepository.Table.Where(p => p.ProductId == productId).OrderBy(p => p.DisplayOrder).ThenBy(p => p.Id).ToListAsync();

    public Task InsertProductPictureAsync(ProductPicture productPicture) => _productPictureRepository.InsertAsync(productPicture);

    public Task UpdateProductPictureAsync(ProductPicture productPicture) => _productPictureRepository.UpdateAsync(productPicture);

    public Task DeleteProductPictureAsync(ProductPicture productPicture) => _productPictureRepository.DeleteAsync(productPicture);

    public async Task<IList<RelatedProduct>> GetRelatedProductsByProductId1Async(int productId1, bool showHidden = false)
    {
        var query = from rp in _relatedProductRepository.Table
                    join p in _productRepository.Table on rp.ProductId2 equals p.Id
                    where rp.ProductId1 == productId1 && !p.Deleted && (showHidden || p.Published)
                    orderby rp.DisplayOrder, rp.Id
                    select rp;
        return await query.ToListAsync();
    }

    public Task InsertRelatedProductAsync(RelatedProduct relatedProduct) => _relatedProductRepository.InsertAsync(relatedProduct);

    public async Task<IList<TierPrice>> GetTierPricesByProductAsync(int productId) =>
        await _tierPriceRepository.Table.Where(t => t.ProductId == productId).OrderBy(t => t.Quantity).ThenBy(t => t.Id).ToListAsync();

    public Task<TierPrice> GetTierPriceByIdAsync(int tierPriceId) => _tierPriceRepository.GetByIdAsync(tierPriceId);

    public Task InsertTierPriceAsync(TierPrice tierPrice) => _tierPriceRepository.InsertAsync(tierPrice);

    public Task UpdateTierPriceAsync(TierPrice tierPrice) => _tierPriceRepository.UpdateAsync(tierPrice);

    public Task DeleteTierPriceAsync(TierPrice tierPrice) => _tierPriceRepository.DeleteAsync(tierPrice);

    /// <summary>Stores one stock change of a product (or of one of its combinations).</summary>
    public Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity, int warehouseId = 0, string message = "", int? combinationId = null) =>
        _stockQuantityHistoryRepository.InsertAsync(new StockQuantityHistory
        {
            ProductId = product.Id,
            CombinationId = combinationId,
            WarehouseId = warehouseId > 0 ? warehouseId : null,
            QuantityAdjustment = quantityAdjustment,
            StockQuantity = stockQuantity,
            Message = message,
            CreatedOnUtc = DateTime.UtcNow
        });

    /// <summary>Changes the stock of the product, or of the combination the attributes name, and records the change.</summary>
    public async Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "")
    {
        if (quantityToChange == 0)
            return;
        // Only the stock number and its history change here. nopCommerce also applies the
        // product's low-stock activity and notifies the store owner. It handles multiple
        // warehouses and adjusts the stock of products associated through attribute values.
        if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStock)
        {
            product.StockQuantity += quantityToChange;
            await UpdateProductAsync(product);
            await AddStockQuantityHistoryEntryAsync(product, quantityToChange, product.StockQuantity, product.WarehouseId, message);
        }
        else if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStockByAttributes)
        {
            var combination = await _productAttributeParser.FindProductAttributeCombinationAsync(product, attributesXml);
            if (combination == null)
                return;
            combination.StockQuantity += quantityToChange;
            await _combinationRepository.UpdateAsync(combination);
            await AddStockQuantityHistoryEntryAsync(product, quantityToChange, combination.StockQuantity, 0, message, combination.Id);
        }
    }
}

public interface IProductAttributeService
{
    Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId);
    Task<IPagedList<ProductAttribute>> GetAllProductAttributesAsync(string name = null, int pageIndex = 0, int pageSize = int.MaxValue);
    Task InsertProductAttributeAsync(ProductAttribute productAttribute);
    Task UpdateProductAttributeAsync(ProductAttribute productAttribute);
    Task DeleteProductAttributeAsync(ProductAttribute productAttribute);
    Task<IList<ProductAttributeMapping>> GetProductAttributeMappingsByProductIdAsync(int productId);
    Task InsertProductAttributeMappingAsync(ProductAttributeMapping productAttributeMapping);
    Task UpdateProductAttributeMappingAsync(ProductAttributeMapping productAttributeMapping);
    Task<IList<ProductAttributeValue>> GetProductAttributeValuesAsync(int productAttributeMappingId);
    Task InsertProductAttributeValueAsync(ProductAttributeValue productAttributeValue);
    Task UpdateProductAttributeValueAsync(ProductAttributeValue productAttributeValue);
    Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId);
    Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku);
    Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId);
    Task InsertProductAttributeCombinationAsync(ProductAttributeCombination combination);
    Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination);
    Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int productAttributeCombinationId);
    Task InsertProductAttributeCombinationPictureAsync(ProductAttributeCombinationPicture combinationPicture);
}

public class ProductAttributeService : IProductAttributeService
{
    private readonly IRepository<ProductAttribute> _productAttributeRepository;
    private readonly IRepository<ProductAttributeMapping> _mappingRepository;
    private readonly IRepository<ProductAttributeValue> _valueRepository;
    private readonly IRepository<ProductAttributeCombination> _combinationRepository;
    private readonly IRepository<ProductAttributeCombinationPicture> _combinationPictureRepository;
    private readonly IRepository<Product> _productRepository;

    public ProductAttributeService(IRepository<ProductAttribute> productAttributeRepository,
        IRepository<ProductAttributeMapping> mappingRepository,
        IRepository<ProductAttributeValue> valueRepository,
        IRepository<ProductAttributeCombination> combinationRepository,
        IRepository<ProductAttributeCombinationPicture> combinationPictureRepository,
        IRepository<Product> productRepository)
    {
        _productAttributeRepository = productAttributeRepository;
        _mappingRepository = mappingRepository;
        _valueRepository = valueRepository;
        _combinationRepository = combinationRepository;
        _combinationPictureRepository = combinationPictureRepository;
        _productRepository = productRepository;
    }

    public Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId) => _productAttributeRepository.GetByIdAsync(productAttributeId);

    public Task<IPagedList<ProductAttribute>> GetAllProductAttributesAsync(string name = null, int pageIndex = 0, int pageSize = int.MaxValue) =>
        _productAttributeRepository.GetAllPagedAsync(query => query
            .Where(a => string.IsNullOrEmpty(name) || a.Name.Contains(name))
            .OrderBy(a => a.Name).ThenBy(a => a.Id), pageIndex, pageSize);

    public Task InsertProductAttributeAsync(ProductAttribute productAttribute) => _productAttributeRepository.InsertAsync(productAttribute);

    public Task UpdateProductAttributeAsync(ProductAttribute productAttribute) => _productAttributeRepository.UpdateAsync(productAttribute);

    public Task DeleteProductAttributeAsync(ProductAttribute productAttribute) => _productAttributeRepository.DeleteAsync(productAttribute);

    public async Task<IList<ProductAttributeMapping>> GetProductAttributeMappingsByProductIdAsync(int productId) =>
        await _mappingRepository.Table.Where(m => m.ProductId == productId).OrderBy(m => m.DisplayOrder).ThenBy(m => m.Id).ToListAsync();

    public Task InsertProductAttributeMappingAsync(ProductAttributeMapping productAttributeMapping) => _mappingRepository.InsertAsync(productAttributeMapping);

    public Task UpdateProductAttributeMappingAsync(ProductAttributeMapping productAttributeMapping) => _mappingRepository.UpdateAsync(productAttributeMapping);

    public async Task<IList<ProductAttributeValue>> GetProductAttributeValuesAsync(int productAttributeMappingId) =>
        await _valueRepository.Table.Where(v => v.ProductAttributeMappingId == productAttributeMappingId).OrderBy(v => v.DisplayOrder).ThenBy(v => v.Id).ToListAsync();

    public Task InsertProductAttributeValueAsync(ProductAttributeValue productAttributeValue) => _valueRepository.InsertAsync(productAttributeValue);

    public Task UpdateProductAttributeValueAsync(ProductAttributeValue productAttributeValue) => _valueRepository.UpdateAsync(productAttributeValue);

    public Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId) =>
        _combinationRepository.GetByIdAsync(productAttributeCombinationId);

    /// <summary>The combination with this SKU on a product that is not deleted.</summary>
    public async Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku)
    {
        if (string.IsNullOrEmpty(sku))
            return null;
        sku = sku.Trim();
        var query = from c in _combinationRepository.Table
                    join p in _productRepository.Table on c.ProductId equals p.Id
                    where c.Sku == sku && !p.Deleted
                    orderby c.Id
                    select c;
        return await query.FirstOrDefaultAsync();
    }

    public async Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId) =>
        await _combinationRepository.Table.Where(c => c.ProductId == productId).OrderBy(c => c.Id).ToListAsync();

    public Task InsertProductAttributeCombinationAsync(ProductAttributeCombination combination) => _combinationRepository.InsertAsync(combination);

    public Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination) => _combinationRepository.UpdateAsync(combination);

    public async Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int productAttributeCombinationId) =>
        await _combinationPictureRepository.Table.Where(p => p.ProductAttributeCombinationId == productAttributeCombinationId).OrderBy(p => p.Id).ToListAsync();

    public Task InsertProductAttributeCombinationPictureAsync(ProductAttributeCombinationPicture combinationPicture) =>
        _combinationPictureRepository.InsertAsync(combinationPicture);
}

/// <summary>Reads and writes the attributes XML of a cart item or combination:
/// &lt;Attributes&gt;&lt;ProductAttribute ID="mapping id"&gt;&lt;ProductAttributeValue&gt;&lt;Value&gt;value&lt;/Value&gt;...</summary>
public interface IProductAttributeParser
{
    string AddProductAttribute(string attributesXml, ProductAttributeMapping productAttributeMapping, string value, int? quantity = null);
    Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml);
}

public class ProductAttributeParser : IProductAttributeParser
{
    private readonly IRepository<ProductAttributeCombination> _combinationRepository;

    public ProductAttributeParser(IRepository<ProductAttributeCombination> combinationRepository)
    {
        _combinationRepository = combinationRepository;
    }

    /// <summary>
    /// Malformed attributesXml throws here. An ID attribute that is missing or not an integer also
    /// throws when ParseValues or AddProductAttribute reads it. nopCommerce's parser catches such
    /// errors, so its parsing gives an empty result and AddProductAttribute returns an empty
    /// string.
    /// </summary>
    private static XElement Root(string attributesXml) =>
        string.IsNullOrEmpty(attributesXml) ? new XElement("Attributes") : XElement.Parse(attributesXml);

    /// <summary>The (mapping id, value) pairs of the XML.</summary>
    public static IList<(int MappingId, string Value)> ParseValues(string attributesXml) =>
        Root(attributesXml).Elements("ProductAttribute")
            .SelectMany(a => a.Elements("ProductAttributeValue").Select(v => ((int)a.Attribute("ID"), (string)v.Element("Value"))))
            .ToList();

    public string AddProductAttribute(string attributesXml, ProductAttributeMapping productAttributeMapping, string value, int? quantity = null)
    {
        var root = Root(attributesXml);
        var attribute = root.Elements("ProductAttribute").FirstOrDefault(a => (int)a.Attribute("ID") == productAttributeMapping.Id);
        if (attribute == null)
        {
            attribute = new XElement("ProductAttribute", new XAttribute("ID", productAttributeMapping.Id));
            root.Add(attribute);
        }
        var valueElement = new XElement("ProductAttributeValue", new XElement("Value", value));
        if (quantity.HasValue)
            valueElement.Add(new XElement("Quantity", quantity.Value));
        attribute.Add(valueElement);
        return root.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>The product's combination whose attributes hold the same values.</summary>
    public async Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml)
    {
        // An empty attributesXml is not rejected here, so it matches a combination that holds no
        // attribute values. nopCommerce returns null for it and also leaves non-combinable
        // attributes out of the comparison.
        var wanted = ParseValues(attributesXml).OrderBy(v => v.MappingId).ThenBy(v => v.Value).ToList();
        var combinations = await _combinationRepository.Table.Where(c => c.ProductId == product.Id).OrderBy(c => c.Id).ToListAsync();
        return combinations.FirstOrDefault(c => ParseValues(c.AttributesXml).OrderBy(v => v.MappingId).ThenBy(v => v.Value).SequenceEqual(wanted));
    }
}

public interface IProductAttributeFormatter
{
    Task<string> FormatAttributesAsync(Product product, string attributesXml);
}

public class ProductAttributeFormatter : IProductAttributeFormatter
{
    private readonly IRepository<ProductAttributeMapping> _mappingRepository;
    private readonly IRepository<ProductAttribute> _productAttributeRepository;
    private readonly IRepository<ProductAttributeValue> _valueRepository;

    public ProductAttributeFormatter(IRepository<ProductAttributeMapping> mappingRepository,
        IRepository<ProductAttribute> productAttributeRepository, IRepository<ProductAttributeValue> valueRepository)
    {
        _mappingRepository = mappingRepository;
        _productAttributeRepository = productAttributeRepository;
        _valueRepository = valueRepository;
    }

    /// <summary>"Attribute: value" lines, HTML-encoded, joined by &lt;br /&gt;.</summary>
    public async Task<string> FormatAttributesAsync(Product product, string attributesXml)
    {
        // Only attribute names and values are written here. nopCommerce's formatter also renders
        // price adjustments, quantities, gift card attributes and links for uploaded files.
        var lines = new List<string>();
        foreach (var (mappingId, value) in ProductAttributeParser.ParseValues(attributesXml))
        {
            var mapping = await _mappingRepository.GetByIdAsync(mappingId);
            if (mapping == null || mapping.ProductId != product.Id)
                continue;
            var attribute = await _productAttributeRepository.GetByIdAsync(mapping.ProductAttributeId);
            var listed = int.TryParse(value, out var valueId) ? await _valueRepository.GetByIdAsync(valueId) : null;
            var text = listed?.ProductAttributeMappingId == mapping.Id ? listed.Name : value;
            lines.Add(WebUtility.HtmlEncode($"{attribute?.Name}: {text}"));
        }
        return string.Join("<br />", lines);
    }
}

public interface IProductTagService
{
    Task UpdateProductTagsAsync(Product product, string[] productTags);
}

public class ProductTagService : IProductTagService
{
    private readonly IRepository<ProductTag> _productTagRepository;
    private readonly IRepository<ProductProductTagMapping> _mappingRepository;

    public ProductTagService(IRepository<ProductTag> productTagRepository, IRepository<ProductProductTagMapping> mappingRepository)
    {
        _productTagRepository = productTagRepository;
        _mappingRepository = mappingRepository;
    }

    /// <summary>Sets the product's tags to exactly these names, creating missing tags.</summary>
    public async Task UpdateProductTagsAsync(Product product, string[] productTags)
    {
        // No URL slug is saved for the tags here. nopCommerce validates and saves a slug for each
        // tag it links to the product.
        var names = productTags.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var mappings = await _mappingRepository.Table.Where(m => m.ProductId == product.Id).ToListAsync();
        var tagIds = mappings.Select(m => m.ProductTagId).ToList();
        var current = await _productTagRepository.Table.Where(t => tagIds.Contains(t.Id)).ToListAsync();
        foreach (var mapping in mappings)
        {
            var tag = current.FirstOrDefault(t => t.Id == mapping.ProductTagId);
            if (tag == null || !names.Contains(tag.Name, StringComparer.OrdinalIgnoreCase))
                await _mappingRepository.DeleteAsync(mapping);
        }
        foreach (var name in names.Where(n => !current.Any(t => string.Equals(t.Name, n, StringComparison.OrdinalIgnoreCase))))
        {
            var tag = await _productTagRepository.Table.FirstOrDefaultAsync(t => t.Name == name);
            if (tag == null)
                await _productTagRepository.InsertAsync(tag = new ProductTag { Name = name });
            await _mappingRepository.InsertAsync(new ProductProductTagMapping { ProductId = product.Id, ProductTagId = tag.Id });
        }
    }
}

public interface ISpecificationAttributeService
{
    Task<SpecificationAttribute> GetSpecificationAttributeByIdAsync(int specificationAttributeId);
    Task<IPagedList<SpecificationAttribute>> GetSpecificationAttributesByNameAsync(string name, int pageIndex = 0, int pageSize = int.MaxValue);
    Task InsertSpecificationAttributeAsync(SpecificationAttribute specificationAttribute);
    Task UpdateSpecificationAttributeAsync(SpecificationAttribute specificationAttribute);
    Task DeleteSpecificationAttributeAsync(SpecificationAttribute specificationAttribute);
    Task<SpecificationAttributeOption> GetSpecificationAttributeOptionByIdAsync(int specificationAttributeOptionId);
    Task<IList<SpecificationAttributeOption>> GetSpecificationAttributeOptionsByIdsAsync(int[] specificationAttributeOptionIds);
    Task<IList<SpecificationAttributeOption>> GetSpecificationAttributeOptionsBySpecificationAttributeAsync(int specificationAttributeId);
    Task InsertSpecificationAttributeOptionAsync(SpecificationAttributeOption specificationAttributeOption);
    Task DeleteSpecificationAttributeOptionAsync(SpecificationAttributeOption specificationAttributeOption);
    Task<IList<ProductSpecificationAttribute>> GetProductSpecificationAttributesAsync(int productId = 0, int specificationAttributeOptionId = 0);
    Task InsertProductSpecificationAttributeAsync(ProductSpecificationAttribute productSpecificationAttribute);
    Task UpdateProductSpecificationAttributeAsync(ProductSpecificationAttribute productSpecificationAttribute);
    Task DeleteProductSpecificationAttributeAsync(ProductSpecificationAttribute productSpecificationAttribute);
}

public class SpecificationAttributeService : ISpecificationAttributeService
{
    private readonly IRepository<SpecificationAttribute> _specificationAttributeRepository;
    private readonly IRepository<SpecificationAttributeOption> _optionRepository;
    private readonly IRepository<ProductSpecificationAttribute> _productSpecificationAttributeRepository;

    public SpecificationAttributeService(IRepository<SpecificationAttribute> specificationAttributeRepository,
        IRepository<SpecificationAttributeOption> optionRepository,
        IRepository<ProductSpecificationAttribute> productSpecificationAttributeRepository)
    {
        _specificationAttributeRepository = specificationAttributeRepository;
        _optionRepository = optionRepository;
        _productSpecificationAttributeRepository = productSpecificationAttributeRepository;
    }

    public Task<SpecificationAttribute> GetSpecificationAttributeByIdAsync(int specificationAttributeId) =>
        _specificationAttributeRepository.GetByIdAsync(specificationAttributeId);

    public Task<IPagedList<SpecificationAttribute>> GetSpecificationAttributesByNameAsync(string name, int pageIndex = 0, int pageSize = int.MaxValue) =>
        _specificationAttributeRepository.GetAllPagedAsync(query => query
            .Where(a => string.IsNullOrEmpty(name) || a.Name.Contains(name))
            .OrderBy(a => a.DisplayOrder).ThenBy(a => a.Id), pageIndex, pageSize);

    public Task InsertSpecificationAttributeAsync(SpecificationAttribute specificationAttribute) => _specificationAttributeRepository.InsertAsync(specificationAttribute);

    public Task UpdateSpecificationAttributeAsync(SpecificationAttribute specificationAttribute) => _specificationAttributeRepository.UpdateAsync(specificationAttribute);

    public Task DeleteSpecificationAttributeAsync(SpecificationAttribute specificationAttribute) => _specificationAttributeRepository.DeleteAsync(specificationAttribute);

    public Task<SpecificationAttributeOption> GetSpecificationAttributeOptionByIdAsync(int specificationAttributeOptionId) =>
        _optionRepository.GetByIdAsync(specificationAttributeOptionId);

    public Task<IList<SpecificationAttributeOption>> GetSpecificationAttributeOptionsByIdsAsync(int[] specificationAttributeOptionIds) =>
        _optionRepository.GetByIdsAsync(specificationAttributeOptionIds);

    public async Task<IList<SpecificationAttributeOption>> GetSpecificationAttributeOptionsBySpecificationAttributeAsync(int specificationAttributeId) =>
        await _optionRepository.Table.Where(o => o.SpecificationAttributeId == specificationAttributeId).OrderBy(o => o.DisplayOrder).ThenBy(o => o.Id).ToListAsync();

    public Task InsertSpecificationAttributeOptionAsync(SpecificationAttributeOption specificationAttributeOption) => _optionRepository.InsertAsync(specificationAttributeOption);

    public Task DeleteSpecificationAttributeOptionAsync(SpecificationAttributeOption specificationAttributeOption) => _optionRepository.DeleteAsync(specificationAttributeOption);

    public async Task<IList<ProductSpecificationAttribute>> GetProductSpecificationAttributesAsync(int productId = 0, int specificationAttributeOptionId = 0) =>
        await _productSpecificationAttributeRepository.Table
            .Where(a => (productId == 0 || a.ProductId == productId) && (specificationAttributeOptionId == 0 || a.SpecificationAttributeOptionId == specificationAttributeOptionId))
            .OrderBy(a => a.DisplayOrder).ThenBy(a => a.Id).ToListAsync();

    public Task InsertProductSpecificationAttributeAsync(ProductSpecificationAttribute productSpecificationAttribute) =>
        _productSpecificationAttributeRepository.InsertAsync(productSpecificationAttribute);

    public Task UpdateProductSpecificationAttributeAsync(ProductSpecificationAttribute productSpecificationAttribute) =>
        _productSpecificationAttributeRepository.UpdateAsync(productSpecificationAttribute);

    public Task DeleteProductSpecificationAttributeAsync(ProductSpecificationAttribute productSpecificationAttribute) =>
        _productSpecificationAttributeRepository.DeleteAsync(productSpecificationAttribute);
}
