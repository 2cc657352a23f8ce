/*
 * Carries the migration settings page between the admin controller and its Razor view as one
 * bindable record. It holds every import option, the choice lists behind its selectors, and flags
 * that show or hide page blocks. Most options come as a pair: the value and a bool with the
 * _OverrideForStore suffix, read together with ActiveStoreScopeConfiguration under nopCommerce's
 * store-scope pattern. Each int option picked from a selector has a matching Available list of
 * SelectListItem, whose chosen Value string binds back into the int on post. Being a record, two
 * instances compare equal property by property (lists by reference), and with-expressions copy it
 * while changing a few fields.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// A single typed model for the configuration page.
/// </summary>
public record ConfigurationModel : BaseNopModel
{
    /// <summary>
    /// Store scope the page is showing. Under nopCommerce's store-scope pattern, 0 is the shared
    /// level for all stores and a positive store id selects one store. The _OverrideForStore flags
    /// below only carry meaning in that second case.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.Enabled")]
    public bool Enabled { get; set; }
    /// <summary>
    /// Every _OverrideForStore pair in this model follows this pattern: true marks the value beside
    /// it as belonging to the store in ActiveStoreScopeConfiguration. Bool defaults to false and a
    /// cleared checkbox posts false, so after binding a flag left out of the post looks the same as
    /// one left unticked.
    /// </summary>
    public bool Enabled_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.SourceMode")]
    public int SourceModeId { get; set; }
    public bool SourceModeId_OverrideForStore { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so the view can enumerate it before any choices
    /// are added. The posted Value of the chosen item is converted into SourceModeId, so the items
    /// need numeric Values. A Value such as "abc" leaves SourceModeId at 0 and adds a model-state
    /// error.
    /// </summary>
    public IList<SelectListItem> AvailableSourceModes { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.StoreUrl")]
    public string StoreUrl { get; set; }
    public bool StoreUrl_OverrideForStore { get; set; }

    /// <summary>
    /// NoTrim turns off nopCommerce's trimming of posted strings, so a key with leading or trailing
    /// spaces arrives exactly as typed. DataType.Password makes the editor render a masked input
    /// box.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.WebserviceKey")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string WebserviceKey { get; set; }
    public bool WebserviceKey_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.UseKeyInQueryString")]
    public bool UseKeyInQueryString { get; set; }
    public bool UseKeyInQueryString_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ShopId")]
    public int ShopId { get; set; }
    public bool ShopId_OverrideForStore { get; set; }
    /// <summary>
    /// Filled with the shop choices for the ShopId selector; it is only display data and is not
    /// read back from the post as a setting.
    /// </summary>
    public IList<SelectListItem> AvailableShops { get; set; } = new List<SelectListItem>();

    /// <summary>
    /// Free text: this model has no list for it, so any string binds, including one that names no
    /// real time zone.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ShopTimeZoneId")]
    public string ShopTimeZoneId { get; set; }
    public bool ShopTimeZoneId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.AdminFolderName")]
    public string AdminFolderName { get; set; }
    public bool AdminFolderName_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.LimitToTargetStore")]
    public bool LimitToTargetStore { get; set; }
    public bool LimitToTargetStore_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportTaxRuleGroups")]
    public bool ImportTaxRuleGroups { get; set; }
    public bool ImportTaxRuleGroups_OverrideForStore { get; set; }

    /// <summary>
    /// Same selector pairing as SourceModeId, with its choices in AvailableTaxCategories. 0 is kept
    /// when no choice is posted.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.DefaultTaxCategoryId")]
    public int DefaultTaxCategoryId { get; set; }
    public bool DefaultTaxCategoryId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableTaxCategories { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ProductPriceTaxMode")]
    public int ProductPriceTaxModeId { get; set; }
    public bool ProductPriceTaxModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableProductPriceTaxModes { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportManufacturers")]
    public bool ImportManufacturers { get; set; }
    public bool ImportManufacturers_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.MatchExistingManufacturersByName")]
    public bool MatchExistingManufacturersByName { get; set; }
    public bool MatchExistingManufacturersByName_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.SupplierMode")]
    public int SupplierModeId { get; set; }
    public bool SupplierModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableSupplierModes { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportCategories")]
    public bool ImportCategories { get; set; }
    public bool ImportCategories_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.MatchExistingCategoriesBySlug")]
    public bool MatchExistingCategoriesBySlug { get; set; }
    public bool MatchExistingCategoriesBySlug_OverrideForStore { get; set; }

    /// <summary>
    /// A raw number with no Available list beside it, so the page posts whatever integer is typed.
    /// No attribute limits it to existing ids or to non-negative values.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.CategoriesParentCategoryId")]
    public int CategoriesParentCategoryId { get; set; }
    public bool CategoriesParentCategoryId_OverrideForStore { get; set; }

    /// <summary>
    /// A separate bool from ImportCategories, so it can be true while ImportCategories is false.
    /// The model binds both exactly as posted, and the same holds for the other ImportInactive and
    /// ImportDeleted flags.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportInactiveCategories")]
    public bool ImportInactiveCategories { get; set; }
    public bool ImportInactiveCategories_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportFeatures")]
    public bool ImportFeatures { get; set; }
    public bool ImportFeatures_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportAttributes")]
    public bool ImportAttributes { get; set; }
    public bool ImportAttributes_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.UseColorSquaresForColorGroups")]
    public bool UseColorSquaresForColorGroups { get; set; }
    public bool UseColorSquaresForColorGroups_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportProducts")]
    public bool ImportProducts { get; set; }
    public bool ImportProducts_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ProductPublishMode")]
    public int ProductPublishModeId { get; set; }
    public bool ProductPublishModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableProductPublishModes { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportInactiveProducts")]
    public bool ImportInactiveProducts { get; set; }
    public bool ImportInactiveProducts_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportCombinations")]
    public bool ImportCombinations { get; set; }
    public bool ImportCombinations_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.MatchExistingProductsBy")]
    public int MatchExistingProductsById { get; set; }
    public bool MatchExistingProductsById_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableMatchExistingProductsBys { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportTags")]
    public bool ImportTags { get; set; }
    public bool ImportTags_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportAccessoriesAsRelatedProducts")]
    public bool ImportAccessoriesAsRelatedProducts { get; set; }
    public bool ImportAccessoriesAsRelatedProducts_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportPackComponentsAsRelatedProducts")]
    public bool ImportPackComponentsAsRelatedProducts { get; set; }
    public bool ImportPackComponentsAsRelatedProducts_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportCustomizationFields")]
    public bool ImportCustomizationFields { get; set; }
    public bool ImportCustomizationFields_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportAttachments")]
    public bool ImportAttachments { get; set; }
    public bool ImportAttachments_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportSpecificPrices")]
    public bool ImportSpecificPrices { get; set; }
    public bool ImportSpecificPrices_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.SpecificPriceSaleMode")]
    public int SpecificPriceSaleModeId { get; set; }
    public bool SpecificPriceSaleModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableSpecificPriceSaleModes { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.SanitizeHtml")]
    public bool SanitizeHtml { get; set; }
    public bool SanitizeHtml_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.DownloadImages")]
    public bool DownloadImages { get; set; }
    public bool DownloadImages_OverrideForStore { get; set; }

    /// <summary>
    /// Chosen from AvailableImageSourceModes. It sits beside ImageTypeName, which is free text with
    /// no list of its own in this model.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImageSourceMode")]
    public int ImageSourceModeId { get; set; }
    public bool ImageSourceModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableImageSourceModes { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImageTypeName")]
    public string ImageTypeName { get; set; }
    public bool ImageTypeName_OverrideForStore { get; set; }

    /// <summary>
    /// Any int binds here: nothing in this model rejects 0 or negative numbers, so code that reads
    /// it has to decide what such values mean.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImageDownloadParallelism")]
    public int ImageDownloadParallelism { get; set; }
    public bool ImageDownloadParallelism_OverrideForStore { get; set; }

    /// <summary>
    /// Whole megabytes only, since the type is int. A posted "2.5" fails int conversion and adds a
    /// model-state error, while 3 binds as 3.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.SkipImagesLargerThanMb")]
    public int SkipImagesLargerThanMb { get; set; }
    public bool SkipImagesLargerThanMb_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportCombinationImagesAsCombinationPictures")]
    public bool ImportCombinationImagesAsCombinationPictures { get; set; }
    public bool ImportCombinationImagesAsCombinationPictures_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.RemoveMissingPictures")]
    public bool RemoveMissingPictures { get; set; }
    public bool RemoveMissingPictures_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportStock")]
    public bool ImportStock { get; set; }
    public bool ImportStock_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.AllowBackordersForAllowOrders")]
    public bool AllowBackordersForAllowOrders { get; set; }
    public bool AllowBackordersForAllowOrders_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.DefaultWarehouseId")]
    public int DefaultWarehouseId { get; set; }
    public bool DefaultWarehouseId_OverrideForStore { get; set; }
    /// <summary>
    /// Picks from AvailableWarehouses. That list starts empty, so if nothing fills it the selector
    /// has no items and the posted id stays 0.
    /// </summary>
    public IList<SelectListItem> AvailableWarehouses { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportTranslations")]
    public bool ImportTranslations { get; set; }
    public bool ImportTranslations_OverrideForStore { get; set; }

    /// <summary>
    /// OverwriteExisting, UpdateOnlyChanged and OverwriteAdminEditableFields are separate bools
    /// with no cross-check here. Any of the eight combinations binds as posted, for example
    /// OverwriteExisting false with UpdateOnlyChanged true.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.OverwriteExisting")]
    public bool OverwriteExisting { get; set; }
    public bool OverwriteExisting_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.UpdateOnlyChanged")]
    public bool UpdateOnlyChanged { get; set; }
    public bool UpdateOnlyChanged_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.OverwriteAdminEditableFields")]
    public bool OverwriteAdminEditableFields { get; set; }
    public bool OverwriteAdminEditableFields_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportCustomerGroups")]
    public bool ImportCustomerGroups { get; set; }
    public bool ImportCustomerGroups_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportDefaultGroupAsRole")]
    public bool ImportDefaultGroupAsRole { get; set; }
    public bool ImportDefaultGroupAsRole_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportCustomers")]
    public bool ImportCustomers { get; set; }
    public bool ImportCustomers_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportInactiveCustomers")]
    public bool ImportInactiveCustomers { get; set; }
    public bool ImportInactiveCustomers_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportDeletedCustomers")]
    public bool ImportDeletedCustomers { get; set; }
    public bool ImportDeletedCustomers_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportGuestCustomersAsGuests")]
    public bool ImportGuestCustomersAsGuests { get; set; }
    public bool ImportGuestCustomersAsGuests_OverrideForStore { get; set; }

    /// <summary>
    /// Selector whose choices are in AvailablePasswordModes. FixedPassword below is a separate
    /// field and binds whatever mode is chosen.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.PasswordMode")]
    public int PasswordModeId { get; set; }
    public bool PasswordModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailablePasswordModes { get; set; } = new List<SelectListItem>();

    /// <summary>
    /// Gets the same masked, untrimmed handling as WebserviceKey, so a password with spaces at
    /// either end keeps them. It is null when the field is not posted.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.FixedPassword")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string FixedPassword { get; set; }
    public bool FixedPassword_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.SendPasswordRecoveryOnlyToCustomersWithOrders")]
    public bool SendPasswordRecoveryOnlyToCustomersWithOrders { get; set; }
    public bool SendPasswordRecoveryOnlyToCustomersWithOrders_OverrideForStore { get; set; }

    /// <summary>
    /// Chosen by system name, so the Values in AvailableCustomerRoles are strings and bind without
    /// numeric conversion. It can be null or empty when nothing is selected.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.DefaultCustomerRoleSystemName")]
    public string DefaultCustomerRoleSystemName { get; set; }
    public bool DefaultCustomerRoleSystemName_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableCustomerRoles { get; set; } = new List<SelectListItem>();

    /// <summary>
    /// Also a role system name, but this model gives it no list of its own, so any typed string
    /// binds.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ExtraCustomerRoleSystemName")]
    public string ExtraCustomerRoleSystemName { get; set; }
    public bool ExtraCustomerRoleSystemName_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.AllowInvalidEmails")]
    public bool AllowInvalidEmails { get; set; }
    public bool AllowInvalidEmails_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportNewsletterSubscriptions")]
    public bool ImportNewsletterSubscriptions { get; set; }
    public bool ImportNewsletterSubscriptions_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportAddresses")]
    public bool ImportAddresses { get; set; }
    public bool ImportAddresses_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportOrders")]
    public bool ImportOrders { get; set; }
    public bool ImportOrders_OverrideForStore { get; set; }

    /// <summary>
    /// DateTimeNullable picks the editor template for nullable dates, and an empty box binds null.
    /// The display key speaks of UTC, while the model itself does no time-zone conversion.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.OrdersFromDateUtc")]
    [UIHint("DateTimeNullable")]
    public DateTime? OrdersFromDate { get; set; }
    public bool OrdersFromDate_OverrideForStore { get; set; }

    /// <summary>
    /// Nothing here checks OrdersFromDate against OrdersToDate, so a From value later than the To
    /// value binds unchanged.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.OrdersToDateUtc")]
    [UIHint("DateTimeNullable")]
    public DateTime? OrdersToDate { get; set; }
    public bool OrdersToDate_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportUnpaidOrders")]
    public bool ImportUnpaidOrders { get; set; }
    public bool ImportUnpaidOrders_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportCancelledOrders")]
    public bool ImportCancelledOrders { get; set; }
    public bool ImportCancelledOrders_OverrideForStore { get; set; }

    /// <summary>
    /// Selector value from AvailableOrderNumberModes. OrderNumberPrefix below is stored
    /// independently of which mode is picked.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.OrderNumberMode")]
    public int OrderNumberModeId { get; set; }
    public bool OrderNumberModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableOrderNumberModes { get; set; } = new List<SelectListItem>();

    /// <summary>
    /// A plain string, so the trimming that NoTrim turns off elsewhere applies here: a prefix typed
    /// as "A- " arrives as "A-".
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.OrderNumberPrefix")]
    public string OrderNumberPrefix { get; set; }
    public bool OrderNumberPrefix_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.OrderAmountsInDefaultCurrency")]
    public bool OrderAmountsInDefaultCurrency { get; set; }
    public bool OrderAmountsInDefaultCurrency_OverrideForStore { get; set; }

    /// <summary>
    /// Chosen from AvailableUnknownCurrencyModes and bound independently of
    /// OrderAmountsInDefaultCurrency above; no rule here links the two.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.UnknownCurrencyMode")]
    public int UnknownCurrencyModeId { get; set; }
    public bool UnknownCurrencyModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableUnknownCurrencyModes { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.PaymentMethodFromModule")]
    public bool PaymentMethodFromModule { get; set; }
    public bool PaymentMethodFromModule_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.CreateShipmentsFromOrderCarriers")]
    public bool CreateShipmentsFromOrderCarriers { get; set; }
    public bool CreateShipmentsFromOrderCarriers_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportOrderNotes")]
    public bool ImportOrderNotes { get; set; }
    public bool ImportOrderNotes_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportCustomerMessagesAsOrderNotes")]
    public bool ImportCustomerMessagesAsOrderNotes { get; set; }
    public bool ImportCustomerMessagesAsOrderNotes_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ShowCustomerMessagesToCustomer")]
    public bool ShowCustomerMessagesToCustomer { get; set; }
    public bool ShowCustomerMessagesToCustomer_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportOrderSlipsAsRefunds")]
    public bool ImportOrderSlipsAsRefunds { get; set; }
    public bool ImportOrderSlipsAsRefunds_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.PlaceholderProductsForDeletedProducts")]
    public bool PlaceholderProductsForDeletedProducts { get; set; }
    public bool PlaceholderProductsForDeletedProducts_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.AdjustStockOnOrderImport")]
    public bool AdjustStockOnOrderImport { get; set; }
    public bool AdjustStockOnOrderImport_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportCartRules")]
    public bool ImportCartRules { get; set; }
    public bool ImportCartRules_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportCustomerSpecificCartRules")]
    public bool ImportCustomerSpecificCartRules { get; set; }
    public bool ImportCustomerSpecificCartRules_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.RecordDiscountUsage")]
    public bool RecordDiscountUsage { get; set; }
    public bool RecordDiscountUsage_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportCmsPages")]
    public bool ImportCmsPages { get; set; }
    public bool ImportCmsPages_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportInactiveCmsPages")]
    public bool ImportInactiveCmsPages { get; set; }
    public bool ImportInactiveCmsPages_OverrideForStore { get; set; }

    /// <summary>
    /// Chosen from AvailableTopicTemplates. 0 stays when the list is empty or nothing is posted.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.TopicTemplateId")]
    public int TopicTemplateId { get; set; }
    public bool TopicTemplateId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableTopicTemplates { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.ImportRedirects")]
    public bool ImportRedirects { get; set; }
    public bool ImportRedirects_OverrideForStore { get; set; }

    /// <summary>
    /// Independent of ImportRedirects, so the model can hold redirects enabled while redirect
    /// import is off, or the reverse.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.RedirectsEnabled")]
    public bool RedirectsEnabled { get; set; }
    public bool RedirectsEnabled_OverrideForStore { get; set; }

    /// <summary>
    /// Named as a status code rather than an Id. The Value of the item chosen from
    /// AvailableRedirectStatusCodes is stored as the int itself, so those Values must be numeric
    /// strings.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.RedirectStatusCode")]
    public int RedirectStatusCode { get; set; }
    public bool RedirectStatusCode_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableRedirectStatusCodes { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.RedirectPreserveQueryString")]
    public bool RedirectPreserveQueryString { get; set; }
    public bool RedirectPreserveQueryString_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.RedirectLegacyUrls")]
    public bool RedirectLegacyUrls { get; set; }
    public bool RedirectLegacyUrls_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.MaterializeEntityRedirects")]
    public bool MaterializeEntityRedirects { get; set; }
    public bool MaterializeEntityRedirects_OverrideForStore { get; set; }

    /// <summary>
    /// Carries no range attribute, so 0 or a negative size binds as posted.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.PageSize")]
    public int PageSize { get; set; }
    public bool PageSize_OverrideForStore { get; set; }

    /// <summary>
    /// Seconds as a whole number: a posted 30 binds as 30, and no bound is set here.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.RequestTimeoutSeconds")]
    public int RequestTimeoutSeconds { get; set; }
    public bool RequestTimeoutSeconds_OverrideForStore { get; set; }

    /// <summary>
    /// A percentage kept as an int with no range attribute, so values above 100 or below 0 pass
    /// binding unchanged.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.FailOnErrorThresholdPercent")]
    public int FailOnErrorThresholdPercent { get; set; }
    public bool FailOnErrorThresholdPercent_OverrideForStore { get; set; }

    /// <summary>
    /// Selector value from AvailableLogModes, bound the same way as the other ...Id selectors.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.LogMode")]
    public int LogModeId { get; set; }
    public bool LogModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableLogModes { get; set; } = new List<SelectListItem>();

    /// <summary>
    /// From here down, the job and retention fields have no _OverrideForStore partner, so this
    /// model cannot mark them as store-specific.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.StaleAfterMinutes")]
    public int StaleAfterMinutes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.AutoResumeAfterRestart")]
    public bool AutoResumeAfterRestart { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.StagingRetentionDays")]
    public int StagingRetentionDays { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.PasswordRecoveryBatchSize")]
    public int PasswordRecoveryBatchSize { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Fields.LogRetentionDays")]
    public int LogRetentionDays { get; set; }

    /// <summary>
    /// Its display key sits under Settings rather than Fields like the others, and it has no
    /// override partner.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Settings.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    /// <summary>
    /// Has no display key and no override flag: it is page state handed to the view, not an import
    /// option.
    /// </summary>
    public bool IsConfigured { get; set; }
    /// <summary>
    /// Has no initializer, so it is null until assigned, and anything reading it has to allow for
    /// that.
    /// </summary>
    public ConnectionInfoModel Connection { get; set; }

    /// <summary>
    /// Layout flags that are all false by default, so every block shows unless something sets its
    /// flag. None has a display key or an override partner.
    /// </summary>
    public bool HideConnectionBlock { get; set; }
    public bool HideCatalogBlock { get; set; }
    public bool HideCustomersBlock { get; set; }
    public bool HideOrdersBlock { get; set; }
    public bool HideContentBlock { get; set; }
    public bool HideJobBlock { get; set; }
    public bool HideDebugBlock { get; set; }
}
