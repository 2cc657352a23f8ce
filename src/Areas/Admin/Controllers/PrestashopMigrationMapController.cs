/*
 * Serves the admin pages for the migration map, the records that link a PrestaShop entity to the
 * nopCommerce entity created or matched for it. List renders the search page with its filter
 * choices. The grid then posts back to MapList, which pages through the matching records and adds
 * links to both admin panels. Delete and DeleteSelected remove records, and Export writes every
 * record matching the same filters as a UTF-8 CSV download. All four grid and download actions go
 * through SearchAsync, so they read the filters the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Infrastructure;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Areas.Admin.Controllers;

/// <summary>
/// Every action requires the manage-plugins permission, and every field is set only by the
/// constructor.
/// </summary>
public class PrestashopMigrationMapController : BaseAdminController
{
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IStoreService _storeService;
    protected readonly MigrationMapService _mapService;
    protected readonly MigrationSettingsService _settingsService;

    public PrestashopMigrationMapController(
        IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreService storeService,
        MigrationMapService mapService,
        MigrationSettingsService settingsService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeService = storeService;
        _mapService = mapService;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Gives the PrestaShop admin controller name and the query parameter that carries the record
    /// id for an entity type. Types not listed return null, which later makes GetPrestashopAdminUrl
    /// produce no link.
    /// </summary>
    protected static (string Page, string IdParameter)? GetPrestashopAdminPage(PrestashopEntityType entityType)
    {
        return entityType switch
        {
            PrestashopEntityType.Product => ("AdminProducts", "id_product"),
            PrestashopEntityType.Category => ("AdminCategories", "id_category"),
            PrestashopEntityType.Order => ("AdminOrders", "id_order"),
            PrestashopEntityType.Customer => ("AdminCustomers", "id_customer"),
            PrestashopEntityType.Manufacturer => ("AdminManufacturers", "id_manufacturer"),
            PrestashopEntityType.Supplier => ("AdminSuppliers", "id_supplier"),
            PrestashopEntityType.CmsPage => ("AdminCmsContent", "id_cms"),
            PrestashopEntityType.CartRule => ("AdminCartRules", "id_cart_rule"),
            PrestashopEntityType.CustomerGroup => ("AdminGroups", "id_group"),
            PrestashopEntityType.Feature => ("AdminFeatures", "id_feature"),
            PrestashopEntityType.ProductOption => ("AdminAttributeGenerator", "id_attribute_group"),
            PrestashopEntityType.TaxRuleGroup => ("AdminTaxRulesGroup", "id_tax_rules_group"),
            _ => null
        };
    }

    /// <summary>
    /// Builds a link to the record in the PrestaShop back office, or returns null when any part
    /// needed for the link is missing.
    /// </summary>
    protected static string? GetPrestashopAdminUrl(PrestashopMigrationSettings? settings, MigrationMap map)
    {
        var storeUrl = MigrationSettingsService.NormalizeStoreUrl(settings?.StoreUrl);
        // Whitespace and slashes around the folder are removed, so " /admin123/ " becomes
        // "admin123" before it is escaped into the path.
        var adminFolder = settings?.AdminFolderName?.Trim().Trim('/');
        // A store URL and admin folder are both needed. The map must also have a positive numeric
        // id and must not be keyed by a handle, since a handle has no numeric id to put in the
        // query.
        if (string.IsNullOrEmpty(storeUrl) || string.IsNullOrEmpty(adminFolder) ||
            map.PrestashopNumericId <= 0 || map.PrestashopId?.StartsWith("handle:", StringComparison.Ordinal) == true)
        {
            return null;
        }

        var page = GetPrestashopAdminPage(map.EntityType);
        // Links are made only for mapped types whose PrestashopId holds exactly one '/'. Any other
        // shape returns null.
        if (page == null || map.PrestashopId!.Count(character => character == '/') != 1)
        {
            return null;
        }

        // For example, a Product with numeric id 42 and folder "admin123" produces
        // "{storeUrl}admin123/index.php?controller=AdminProducts&id_product=42". The id is
        // formatted with the invariant culture so no group separators appear.
        return $"{storeUrl}{Uri.EscapeDataString(adminFolder)}/index.php?controller={page.Value.Page}&{page.Value.IdParameter}={map.PrestashopNumericId.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Picks the nopCommerce admin edit page for a mapped entity. Child entities open the page of
    /// their owner instead.
    /// </summary>
    protected string? GetNopEditUrl(MigrationMap map)
    {
        var path = map.NopEntityName switch
        {
            "Product" => "Product/Edit",
            "Address" => "Customer/Edit",
            "Category" => "Category/Edit",
            "Shipment" => "Order/ShipmentDetails",
            "Discount" => "Discount/Edit",
            "Download" => "Product/Edit",
            "Customer" => "Customer/Edit",
            "Manufacturer" => "Manufacturer/Edit",
            "CustomerRole" => "CustomerRole/Edit",
            "Order" => "Order/Edit",
            "Topic" => "Topic/Edit",
            "OrderItem" => "Order/Edit",
            "TierPrice" => "Product/Edit",
            "Vendor" => "Vendor/Edit",
            "Blog" => "Blog/BlogPostEdit",
            "SpecificationAttribute" => "SpecificationAttribute/Edit",
            "SpecificationAttributeOption" => "SpecificationAttribute/Edit",
            "ProductAttribute" => "ProductAttribute/Edit",
            "ProductAttributeCombination" => "Product/Edit",
            "ProductAttributeValue" => "Product/Edit",
            "ProductAttributeMapping" => "Product/Edit",
            _ => null
        };

        if (path == null)
        {
            return null;
        }

        // These child entities have no edit page of their own. For example, a TierPrice opens
        // Product/Edit using ParentNopEntityId, which is the owning product.
        var usesParentId = map.NopEntityName is "TierPrice" or "OrderItem" or "ProductAttributeCombination"
            or "ProductAttributeValue" or "ProductAttributeMapping" or "Download" or "Address" or "SpecificationAttributeOption";
        var id = usesParentId ? map.ParentNopEntityId : map.NopEntityId;
        // A zero or negative id means there is nothing to open, so no link is shown rather than a
        // broken one.
        if (id <= 0)
        {
            return null;
        }

        // Url.Content resolves "~" against the application's base path, so the link still works
        // when the site runs under a sub-path.
        return Url.Content($"~/Admin/{path}/{id}");
    }

    /// <summary>
    /// Filter values of zero or less, including the "All" option whose value is "0" from List, are
    /// passed as null instead of as an id.
    /// </summary>
    protected async Task<IPagedList<MigrationMap>> SearchAsync(MapSearchModel searchModel, int pageIndex, int pageSize)
    {
        return await _mapService.SearchAsync(
            searchModel.StoreId > 0 ? searchModel.StoreId : null,
            searchModel.EntityTypeId > 0 ? searchModel.EntityTypeId : null,
            searchModel.RunId is > 0 ? searchModel.RunId : null,
            searchModel.SearchText,
            pageIndex,
            pageSize);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int? runId = null)
    {
        // The same localized "All" label heads both the entity type list and the store list, each
        // with the value "0".
        var allText = await _localizationService.GetResourceAsync("Plugins.MelveVo.PrestashopMigrationToolkit.All");
        // A run id from the query string is kept only when it is positive. This lets a link from a
        // run open the grid already filtered to that run.
        var model = new MapSearchModel { RunId = runId is > 0 ? runId : null }.SetGridPageSize();
        model.AvailableEntityTypes = (await PrestashopEntityType.Product.ToSelectListAsync(false)).Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        model.AvailableEntityTypes.Insert(0, new SelectListItem(allText, "0"));
        model.AvailableStores.Add(new SelectListItem(allText, "0"));
        foreach (var store in await _storeService.GetAllStoresAsync())
        {
            model.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));
        }

        return View("~/Plugins/Misc.PrestashopMigrationToolkit/Areas/Admin/Views/PrestashopMigrationMap.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> MapList(MapSearchModel searchModel)
    {
        // The grid sends a 1-based page number while the service takes a 0-based index, so page 1
        // becomes index 0.
        var maps = await SearchAsync(searchModel, searchModel.Page - 1, searchModel.PageSize);
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);
        // Caches settings by store id for this request, so rows from the same store share one
        // settings load instead of loading once per row.
        var storeSettings = new Dictionary<int, PrestashopMigrationSettings>();
        var model = await new MapListModel().PrepareToGridAsync(searchModel, maps, () => maps.SelectAwait(async map =>
        {
            if (!storeSettings.TryGetValue(map.StoreId, out var settings))
            {
                settings = await _settingsService.LoadAsync(map.StoreId);
                storeSettings[map.StoreId] = settings;
            }

            return new MapModel
            {
                Id = map.Id,
                EntityTypeId = map.EntityTypeId,
                EntityType = await _localizationService.GetLocalizedEnumAsync(map.EntityType),
                PrestashopId = map.PrestashopId,
                PrestashopNumericId = map.PrestashopNumericId,
                PrestashopAdminUrl = GetPrestashopAdminUrl(settings, map),
                Handle = map.Handle,
                NopEntityName = map.NopEntityName,
                NopEntityId = map.NopEntityId,
                NopEditUrl = GetNopEditUrl(map),
                CreatedByPlugin = map.CreatedByPlugin,
                StoreName = stores.GetValueOrDefault(map.StoreId),
                RunId = map.RunId,
                UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(map.UpdatedOnUtc, DateTimeKind.Utc)
            };
        }));

        return Json(model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Delete(int id)
    {
        // An id that matches no record is not treated as an error, and the client still receives
        // Result = true.
        var map = await _mapService.GetByIdAsync(id);
        if (map != null)
        {
            await _mapService.DeleteAsync(map);
        }

        return Json(new { Result = true });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> DeleteSelected(ICollection<int> selectedIds)
    {
        // An empty or missing selection returns 204 without calling the service.
        if (selectedIds == null || !selectedIds.Any())
        {
            return NoContent();
        }

        await _mapService.DeleteAsync(selectedIds.ToArray());
        return Json(new { Result = true });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Export(MapSearchModel searchModel)
    {
        // Page index 0 with int.MaxValue as the page size returns every matching record on one
        // page, ignoring the grid's current page.
        var maps = await SearchAsync(searchModel, 0, int.MaxValue);
        var content = new StringBuilder();
        content.AppendLine("Id,StoreId,EntityType,PrestashopId,PrestashopNumericId,Handle,NopEntityName,NopEntityId,ParentNopEntityId,CreatedByPlugin,RunId,PrestashopUpdatedAtUtc,UpdatedOnUtc,ExtraJson");
        // Each row lists its values in the same order as the header. Numbers use the invariant
        // culture and dates use the round-trip "o" format, so the file reads the same whatever the
        // server culture is.
        foreach (var map in maps)
        {
            content.AppendLine(string.Join(",",
                map.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                map.StoreId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Csv(map.EntityType.ToString()),
                Csv(map.PrestashopId),
                map.PrestashopNumericId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Csv(map.Handle),
                Csv(map.NopEntityName),
                map.NopEntityId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                map.ParentNopEntityId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                map.CreatedByPlugin ? "True" : "False",
                map.RunId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Csv(map.PrestashopUpdatedAtUtc?.ToString("o", System.Globalization.CultureInfo.InvariantCulture)),
                Csv(map.UpdatedOnUtc.ToString("o", System.Globalization.CultureInfo.InvariantCulture)),
                Csv(map.ExtraJson)));
        }

        // The UTF-8 byte order mark goes before the text so that spreadsheet programs recognize
        // the encoding and show accented names correctly.
        return File(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(content.ToString())).ToArray(), "text/csv; charset=utf-8", "prestashop-migration-map.csv");
    }

    /// <summary>
    /// Formats one text field for CSV. Null becomes an empty unquoted field, and any other value is
    /// quoted with its inner quotes doubled, so "a\"b" becomes "\"a\"\"b\"".
    /// </summary>
    internal static string Csv(string? value)
    {
        if (value == null)
        {
            return string.Empty;
        }

        // A leading '=', '+', '-', '@', tab or carriage return gets an apostrophe in front, so
        // spreadsheet programs show the value as text instead of evaluating it as a formula. For
        // example, "-5" is exported as "'-5".
        if (value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
        {
            value = "'" + value;
        }

        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
