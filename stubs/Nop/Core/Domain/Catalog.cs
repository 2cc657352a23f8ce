// Stand-in for nopCommerce (Nop.Core.Domain.Catalog).
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Seo;

namespace Nop.Core.Domain.Catalog;

public class ProductTemplate : BaseEntity
{
    public string Name { get; set; }
    public string ViewPath { get; set; }
    public int DisplayOrder { get; set; }
    public int IgnoredProductTypes { get; set; }
}

public class Product : BaseEntity, ILocalizedEntity, ISlugSupported
{
    public string Name { get; set; }
    public string Sku { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }
    public int StockQuantity { get; set; }
    public int WarehouseId { get; set; }
    public int ManageInventoryMethodId { get; set; }
    public int ProductTemplateId { get; set; }
    public string ShortDescription { get; set; }
    public string FullDescription { get; set; }
    public string AdminComment { get; set; }
    public int VendorId { get; set; }
    public bool VisibleIndividually { get; set; }
    public string MetaKeywords { get; set; }
    public string MetaDescription { get; set; }
    public string MetaTitle { get; set; }
    public bool AllowCustomerReviews { get; set; }
    public bool SubjectToAcl { get; set; }
    public bool LimitedToStores { get; set; }
    public string ManufacturerPartNumber { get; set; }
    public string Gtin { get; set; }
    public bool HasSampleDownload { get; set; }
    public int SampleDownloadId { get; set; }
    public bool IsShipEnabled { get; set; }
    public decimal AdditionalShippingCharge { get; set; }
    public bool IsTaxExempt { get; set; }
    public int TaxCategoryId { get; set; }
    public bool UseMultipleWarehouses { get; set; }
    public bool DisplayStockAvailability { get; set; }
    public bool DisplayStockQuantity { get; set; }
    public int MinStockQuantity { get; set; }
    public int NotifyAdminForQuantityBelow { get; set; }
    public bool AllowBackInStockSubscriptions { get; set; }
    public int OrderMinimumQuantity { get; set; }
    public int OrderMaximumQuantity { get; set; }
    public bool AllowAddingOnlyExistingAttributeCombinations { get; set; }
    public bool DisableBuyButton { get; set; }
    public bool AvailableForPreOrder { get; set; }
    public DateTime? PreOrderAvailabilityStartDateTimeUtc { get; set; }
    public bool CallForPrice { get; set; }
    public decimal Price { get; set; }
    public decimal OldPrice { get; set; }
    public decimal ProductCost { get; set; }
    public bool MarkAsNew { get; set; }
    public decimal Weight { get; set; }
    public decimal Length { get; set; }
    public decimal Width { get; set; }
    public decimal Height { get; set; }
    public int DisplayOrder { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
    public int ProductTypeId { get; set; }
    public int LowStockActivityId { get; set; }
    public int BackorderModeId { get; set; }

    public ManageInventoryMethod ManageInventoryMethod
    {
        get => (ManageInventoryMethod)ManageInventoryMethodId;
        set => ManageInventoryMethodId = (int)value;
    }

    public ProductType ProductType
    {
        get => (ProductType)ProductTypeId;
        set => ProductTypeId = (int)value;
    }

    public LowStockActivity LowStockActivity
    {
        get => (LowStockActivity)LowStockActivityId;
        set => LowStockActivityId = (int)value;
    }

    public BackorderMode BackorderMode
    {
        get => (BackorderMode)BackorderModeId;
        set => BackorderModeId = (int)value;
    }
}

public class Category : BaseEntity, ILocalizedEntity, ISlugSupported
{
    public string Name { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }
    public int ParentCategoryId { get; set; }
    public int DisplayOrder { get; set; }
    public string Description { get; set; }
    public int CategoryTemplateId { get; set; }
    public string MetaKeywords { get; set; }
    public string MetaDescription { get; set; }
    public string MetaTitle { get; set; }
    public int PictureId { get; set; }
    public int PageSize { get; set; }
    public bool AllowCustomersToSelectPageSize { get; set; }
    public string PageSizeOptions { get; set; }
    public bool LimitedToStores { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}

public class Manufacturer : BaseEntity, ILocalizedEntity, ISlugSupported
{
    public string Name { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }
    public int DisplayOrder { get; set; }
    public int ManufacturerTemplateId { get; set; }
    public int PageSize { get; set; }
    public bool AllowCustomersToSelectPageSize { get; set; }
    public string PageSizeOptions { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public string Description { get; set; }
    public string MetaKeywords { get; set; }
    public string MetaDescription { get; set; }
    public string MetaTitle { get; set; }
    public int PictureId { get; set; }
    public bool LimitedToStores { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}

public class ProductAttribute : BaseEntity, ILocalizedEntity
{
    public string Name { get; set; }
    public string Description { get; set; }
}

public class ProductAttributeMapping : BaseEntity, ILocalizedEntity
{
    public int ProductId { get; set; }
    public int ProductAttributeId { get; set; }
    public int DisplayOrder { get; set; }
    public bool IsRequired { get; set; }
    public int AttributeControlTypeId { get; set; }
    public string TextPrompt { get; set; }

    public AttributeControlType AttributeControlType
    {
        get => (AttributeControlType)AttributeControlTypeId;
        set => AttributeControlTypeId = (int)value;
    }
}

public class ProductAttributeValue : BaseEntity, ILocalizedEntity
{
    public int ProductAttributeMappingId { get; set; }
    public string Name { get; set; }
    public int DisplayOrder { get; set; }
    public string ColorSquaresRgb { get; set; }
    public decimal WeightAdjustment { get; set; }
    public bool IsPreSelected { get; set; }
    public int AttributeValueTypeId { get; set; }

    public AttributeValueType AttributeValueType
    {
        get => (AttributeValueType)AttributeValueTypeId;
        set => AttributeValueTypeId = (int)value;
    }
}

public class ProductAttributeCombination : BaseEntity
{
    public int ProductId { get; set; }
    public string AttributesXml { get; set; }
    public int StockQuantity { get; set; }
    public string Sku { get; set; }
    public string Gtin { get; set; }
    public string ManufacturerPartNumber { get; set; }
    public decimal? OverriddenPrice { get; set; }
    public bool AllowOutOfStockOrders { get; set; }
    public int MinStockQuantity { get; set; }
    public int NotifyAdminForQuantityBelow { get; set; }
}

public class ProductAttributeCombinationPicture : BaseEntity
{
    public int ProductAttributeCombinationId { get; set; }
    public int PictureId { get; set; }
}

public class ProductPicture : BaseEntity
{
    public int ProductId { get; set; }
    public int PictureId { get; set; }
    public int DisplayOrder { get; set; }
}

public class ProductCategory : BaseEntity
{
    public int ProductId { get; set; }
    public int CategoryId { get; set; }
    public int DisplayOrder { get; set; }
    public bool IsFeaturedProduct { get; set; }
}

public class ProductManufacturer : BaseEntity
{
    public int ProductId { get; set; }
    public int ManufacturerId { get; set; }
    public int DisplayOrder { get; set; }
    public bool IsFeaturedProduct { get; set; }
}

public class RelatedProduct : BaseEntity
{
    public int ProductId1 { get; set; }
    public int ProductId2 { get; set; }
    public int DisplayOrder { get; set; }
}

public class TierPrice : BaseEntity
{
    public int ProductId { get; set; }
    public int Quantity { get; set; }
    public int StoreId { get; set; }
    public int? CustomerRoleId { get; set; }
    public decimal Price { get; set; }
    public DateTime? StartDateTimeUtc { get; set; }
    public DateTime? EndDateTimeUtc { get; set; }
}

public class CategoryTemplate : BaseEntity
{
    public string Name { get; set; }
    public string ViewPath { get; set; }
    public int DisplayOrder { get; set; }
}

public class ManufacturerTemplate : BaseEntity
{
    public string Name { get; set; }
    public string ViewPath { get; set; }
    public int DisplayOrder { get; set; }
}

public class SpecificationAttribute : BaseEntity, ILocalizedEntity
{
    public string Name { get; set; }
    public int DisplayOrder { get; set; }
}

public class SpecificationAttributeOption : BaseEntity, ILocalizedEntity
{
    public int SpecificationAttributeId { get; set; }
    public string Name { get; set; }
    public int DisplayOrder { get; set; }
}

public class ProductSpecificationAttribute : BaseEntity, ILocalizedEntity
{
    public int ProductId { get; set; }
    public int SpecificationAttributeOptionId { get; set; }
    public int DisplayOrder { get; set; }
    public string CustomValue { get; set; }
    public bool AllowFiltering { get; set; }
    public bool ShowOnProductPage { get; set; }
    public int AttributeTypeId { get; set; }

    public SpecificationAttributeType AttributeType
    {
        get => (SpecificationAttributeType)AttributeTypeId;
        set => AttributeTypeId = (int)value;
    }
}

public class ProductTag : BaseEntity
{
    public string Name { get; set; }
}

public class ProductProductTagMapping : BaseEntity
{
    public int ProductId { get; set; }
    public int ProductTagId { get; set; }
}

public class StockQuantityHistory : BaseEntity
{
    public int ProductId { get; set; }
    public int? CombinationId { get; set; }
    public int? WarehouseId { get; set; }
    public int QuantityAdjustment { get; set; }
    public int StockQuantity { get; set; }
    public string Message { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public class CatalogSettings : Nop.Core.Configuration.ISettings
{
    public int DefaultCategoryPageSize { get; set; }
    public string DefaultCategoryPageSizeOptions { get; set; }
    public int DefaultManufacturerPageSize { get; set; }
    public string DefaultManufacturerPageSizeOptions { get; set; }
    public int ProductUrlStructureTypeId { get; set; }
}

/// <summary>
/// Only SimpleProduct exists in this stub. nopCommerce also defines GroupedProduct (10).
/// </summary>
public enum ProductType
{
    SimpleProduct = 5
}

public enum ManageInventoryMethod
{
    DontManageStock = 0,
    ManageStock = 1,
    ManageStockByAttributes = 2
}

/// <summary>
/// nopCommerce also defines AllowQtyBelow0AndNotifyCustomer (2).
/// </summary>
public enum BackorderMode
{
    NoBackorders = 0,
    AllowQtyBelow0 = 1
}

/// <summary>
/// nopCommerce also defines DisableBuyButton (1) and Unpublish (2).
/// </summary>
public enum LowStockActivity
{
    Nothing = 0
}

/// <summary>
/// This stub has a subset of the members. nopCommerce also defines Checkboxes (3), MultilineTextbox
/// (10), Datepicker (20), ImageSquares (45) and ReadonlyCheckboxes (50). A stored id outside this
/// list still round-trips through the int-backed property as an unnamed enum value.
/// </summary>
public enum AttributeControlType
{
    DropdownList = 1,
    RadioList = 2,
    TextBox = 4,
    FileUpload = 30,
    ColorSquares = 40
}

/// <summary>
/// nopCommerce also defines AssociatedToProduct (10).
/// </summary>
public enum AttributeValueType
{
    Simple = 0
}

/// <summary>
/// nopCommerce also defines CustomHtmlText (20) and Hyperlink (30).
/// </summary>
public enum SpecificationAttributeType
{
    Option = 0,
    CustomText = 10
}

public enum ProductUrlStructureType
{
    CategoryProduct = 10
}
