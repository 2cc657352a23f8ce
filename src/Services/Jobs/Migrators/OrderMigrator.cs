/*
 * Holds the services an order migration works with, two per-instance lookup tables, and a filter
 * that decides whether a PrestaShop order falls inside the configured date window. The constructor
 * hands the shared MigrationServices to the base class and keeps every other service for the
 * class's other members to use. IsInDates reads only context.Settings and the order's date field.
 */
using System.Collections.Generic;
using System.Text.Json;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Discounts;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Data.Extensions;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    protected readonly IAddressService _addressService;
    protected readonly ICustomerService _customerService;
    protected readonly ICustomNumberFormatter _customNumberFormatter;
    protected readonly IDiscountService _discountService;
    protected readonly IEncryptionService _encryptionService;
    protected readonly IOrderService _orderService;
    protected readonly IProductAttributeFormatter _productAttributeFormatter;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly IProductTemplateService _productTemplateService;
    protected readonly IShipmentService _shipmentService;
    /// <summary>
    /// Lists of staging rows grouped by a string key; it starts empty and belongs to this migrator
    /// instance only.
    /// </summary>
    protected Dictionary<string, List<MigrationStaging>> _children = new();
    /// <summary>
    /// JSON elements keyed by a long identifier; it starts empty for each new instance.
    /// </summary>
    protected Dictionary<long, JsonElement> _customers = new();

    public OrderMigrator(MigrationServices services, IAddressService addressService, ICustomerService customerService,
        ICustomNumberFormatter customNumberFormatter, IDiscountService discountService, IEncryptionService encryptionService, IOrderService orderService,
        IProductAttributeFormatter productAttributeFormatter, IProductAttributeService productAttributeService, IProductService productService,
        IProductTemplateService productTemplateService, IShipmentService shipmentService) : base(services)
    {
        _addressService = addressService;
        _customerService = customerService;
        _customNumberFormatter = customNumberFormatter;
        _discountService = discountService;
        _encryptionService = encryptionService;
        _orderService = orderService;
        _productAttributeFormatter = productAttributeFormatter;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _productTemplateService = productTemplateService;
        _shipmentService = shipmentService;
    }
        /// <summary>
        /// Returns true unless the order's date lies outside one of the configured bounds. Either
        /// bound may be set alone, and only the bounds that are set are checked.
        /// </summary>
        protected static bool IsInDates(MigrationContext context, JsonElement order)
        {
            var settings = context.Settings;
            // With no bounds configured, every order passes and its date is never read.
            if (!settings.OrdersFromDateUtc.HasValue && !settings.OrdersToDateUtc.HasValue)
                return true;

            var orderDate = context.PsDate(order, PrestashopKeys.Date);
            // An order whose date PsDate cannot supply is kept, not filtered out.
            if (orderDate == null)
                return true;

            // Both comparisons are strict, so the bounds are inclusive: an order dated exactly at
            // OrdersFromDateUtc or OrdersToDateUtc still passes.
            if (settings.OrdersFromDateUtc.HasValue && orderDate < settings.OrdersFromDateUtc.Value)
                return false;
            if (settings.OrdersToDateUtc.HasValue && orderDate > settings.OrdersToDateUtc.Value)
                return false;

            return true;
        }
}
