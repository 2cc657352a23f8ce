/*
 * Holds the order step's entry points and two lookup helpers. ExtractAsync pages through the
 * Orders resource into staging. LoadAsync preloads id maps for products, combinations, cart rules
 * and customer groups, then loads staged order roots in batches through PrepareBatchAsync and
 * LoadOrderAsync. Both entry points throw MigrationStepSkippedException when currency conversion
 * is blocked. GetCustomerAsync and GetPlaceholderProductAsync find the nop customer and product
 * that a migrated order needs. When no mapped one exists, they create a guest or an unpublished
 * placeholder product and record it in the migration map, so later orders find it there.
 */
using System.Globalization;
using System.Text.Json;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Vendors;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    #region Methods

    /// <summary>
    /// Resolves (or creates) the nop customer behind the order: a mapped, not-deleted customer is
    /// reused; otherwise a guest keyed by <see cref="PrestashopMigrationDefaults.GuestEmailIdPrefix"/>
    /// is found or created, with a deterministic placeholder email when no valid email exists.
    /// </summary>
    protected async Task<(Customer customer, MigrationMap? customerMap, string? customerEmail)> GetCustomerAsync(
        MigrationContext context, JsonElement order, JsonElement invoiceAddress)
    {
        // A missing customer id counts as 0, which goes straight to the guest path.
        var psCustomerId = PrestashopJson.Long(order, PrestashopField.CustomerId) ?? 0;

        // Registered customer: reuse the nop one the map points at
        if (psCustomerId > 0)
        {
            var customerMap = await _services.MapService.GetAsync(context.StoreId,
                PrestashopId.For(PrestashopEntityType.Customer, psCustomerId));
            // A map that points at a missing or deleted customer falls through to the guest path
            // after a warning.
            var mappedCustomer = customerMap == null ? null : await _customerService.GetCustomerByIdAsync(customerMap.NopEntityId);
            if (mappedCustomer is { Deleted: false })
                return (mappedCustomer, customerMap, mappedCustomer.Email);

            await WarnOnceAsync(context, "warn_customer_missing",
                "The customer of an order was not found; the order is attached to a guest customer.");
        }

        // Guest: seeded from the customer row loaded for the orders, if any
        _customers.TryGetValue(psCustomerId, out var psCustomer);

        var email = psCustomer.ValueKind == JsonValueKind.Object
            ? PrestashopJson.Str(psCustomer, PrestashopField.Email)?.Trim().ToLowerInvariant()
            : null;

        // An unusable email gets one deterministic placeholder per order
        var hasEmail = !string.IsNullOrEmpty(email) && CommonHelper.IsValidEmail(email);
        if (!hasEmail)
        {
            await WarnOnceAsync(context, "warn_email_placeholder",
                "An order has no valid customer email; a placeholder email is used.");
            // The placeholder is built from the PrestaShop order id, so two orders never share it.
            email = $"{PrestashopMigrationDefaults.PlaceholderEmailPrefix}{PrestashopJson.Id(order).ToString(CultureInfo.InvariantCulture)}@" +
                PrestashopMigrationDefaults.PlaceholderEmailDomain;
        }

        // Real-email guests are shared across orders; placeholder guests stay per order
        var key = PrestashopMigrationDefaults.GuestEmailIdPrefix +
            (hasEmail
                ? PrestashopWebserviceClient.GetHash(email!)
                : $"placeholder:{PrestashopJson.Id(order).ToString(CultureInfo.InvariantCulture)}");
        // A guest mapped earlier under this key is reused while it is not deleted.
        var map = await _services.MapService.GetAsync(context.StoreId, key);
        var customer = map == null ? null : await _customerService.GetCustomerByIdAsync(map.NopEntityId);
        if (customer is { Deleted: false })
            return (customer, map, email);

        var createdByPlugin = true;

        // Reuse a not-deleted, registered nop customer that already carries this email
        var existing = hasEmail ? await _customerService.GetCustomerByEmailAsync(email!) : null;
        // A registered nop customer with the same email is linked instead of creating a guest, and
        // createdByPlugin is set to false for it. A guest with that email fails IsRegisteredAsync
        // and is not reused here.
        if (existing is { Deleted: false } && await _customerService.IsRegisteredAsync(existing, false))
        {
            customer = existing;
            createdByPlugin = false;
        }
        else
        {
            // Names come from the PrestaShop customer row, or from the invoice address when there
            // is no row. When neither is an object, the names stay null.
            var source = psCustomer.ValueKind == JsonValueKind.Object ? psCustomer : invoiceAddress;

            customer = await _customerService.InsertGuestCustomerAsync();
            // Names are cut to 1000 characters.
            customer.FirstName = CommonHelper.EnsureMaximumLength(source.ValueKind == JsonValueKind.Object
                ? PrestashopJson.Str(source, PrestashopField.FirstName) : null, 1000);
            customer.LastName = CommonHelper.EnsureMaximumLength(source.ValueKind == JsonValueKind.Object
                ? PrestashopJson.Str(source, PrestashopField.LastName) : null, 1000);

            // Phones come from the invoice address
            customer.Phone = invoiceAddress.ValueKind == JsonValueKind.Object
                ? NameHelper.FirstNotEmpty(PrestashopJson.Str(invoiceAddress, PrestashopField.PhoneMobile),
                    PrestashopJson.Str(invoiceAddress, PrestashopField.Phone))
                : null;
            customer.RegisteredInStoreId = context.StoreId;
            // Creation uses the order date, or the current time when it is missing. Last activity
            // uses the order's modified date, or the creation date when that is missing.
            customer.CreatedOnUtc = context.PsDate(order, PrestashopField.OrderDate) ?? DateTime.UtcNow;
            customer.LastActivityDateUtc = context.PsDate(order, PrestashopField.Modified) ?? customer.CreatedOnUtc;
            customer.AdminComment = $"Auto-generated by the Prestashop migration for email {email} " +
                $"and Prestashop customer {psCustomerId.ToString(CultureInfo.InvariantCulture)}.";
            // The fields are set after InsertGuestCustomerAsync, so this update is what saves
            // them.
            await _customerService.UpdateCustomerAsync(customer);
        }

        // The map is saved in both branches, so the next order with the same key finds this
        // customer at the lookup above.
        map = await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.Customer, key,
            nameof(Customer), customer.Id, context.Run.Id, createdByPlugin: createdByPlugin, handle: email);

        return (customer, map, email);
    }

    /// <summary>
    /// Finds or creates an <b>unpublished</b> nop product for a line whose product no longer exists,
    /// keyed by the line's <c>product_reference</c> (or a hash of it or of the name when the
    /// reference is blank or too long); repeat orders of the same product reuse it via the id map.
    /// </summary>
    protected async Task<Product> GetPlaceholderProductAsync(MigrationContext context, JsonElement order, JsonElement detail)
    {
        var reference = PrestashopJson.Str(detail, PrestashopField.ProductReference)?.Trim();
        var name = PrestashopJson.Str(detail, PrestashopField.ProductName)?.Trim();
        name = string.IsNullOrEmpty(name) ? PrestashopMigrationDefaults.NameFallback : name;

        // The key is the reference itself when it is non-blank and at most 100 characters.
        // Otherwise it is the first 32 characters of the hash of the reference, or of the name
        // when the reference is blank. Lines with a blank reference and the same name therefore
        // share one placeholder.
        var key = !string.IsNullOrEmpty(reference) && reference!.Length <= 100
            ? reference
            : PrestashopWebserviceClient.GetHash(string.IsNullOrEmpty(reference) ? name : reference)[..32];
        var id = PrestashopMigrationDefaults.DeletedProductIdPrefix + key;

        var map = await _services.MapService.GetAsync(context.StoreId, id);
        var product = map == null ? null : await _productService.GetProductByIdAsync(map.NopEntityId);
        // A mapped placeholder is reused while it is not deleted; a deleted one is replaced by a
        // new product.
        if (product is { Deleted: false })
            return product;

        // The price prefers the tax-included unit price, then the tax-excluded one, then 0.
        // Further down it is converted through ToOrderPrimaryAsync and rounded.
        var unitPrice = PrestashopJson.Dec(detail, PrestashopField.ProductPriceTtc)
            ?? PrestashopJson.Dec(detail, PrestashopField.ProductPriceTe) ?? 0m;

        product = new Product
        {
            ProductType = ProductType.SimpleProduct,
            ProductTemplateId = await context.GetOrAddAsync(PrestashopMigrationDefaults.DependencyDefaultTemplateId,
                async () => (await _productTemplateService.GetAllProductTemplatesAsync()).FirstOrDefault()?.Id ?? 0),
            Name = CommonHelper.EnsureMaximumLength(name, 400),
            Sku = CommonHelper.EnsureMaximumLength(
                PrestashopMigrationDefaults.PlaceholderSkuPrefix + key, 400),
            AdminComment = $"Placeholder for a deleted or restocked Prestashop line, " +
                $"referenced as \"{PrestashopJson.Str(detail, PrestashopField.ProductReference)}\" " +
                $"({reference})",
            Price = MoneyHelper.Round(await ToOrderPrimaryAsync(context, order, unitPrice)),
            Published = false,
            VisibleIndividually = false,
            IsShipEnabled = true,
            OrderMinimumQuantity = 1,
            OrderMaximumQuantity = 10_000,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow,
        };

        await _productService.InsertProductAsync(product);
        // The key is stored as the handle under the same id the lookup above uses.
        await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.Product, id, nameof(Product),
            product.Id, context.Run.Id, createdByPlugin: true, handle: key);
        return product;
    }

    #endregion

    #region Properties

    public override MigrationStepType StepType => MigrationStepType.Orders;

    #endregion

    #region Methods — pipeline

    /// <inheritdoc />
    public override async Task ExtractAsync(MigrationContext context)
    {
        // The check runs before BeginExtractAsync, so a blocked currency stages nothing.
        if (IsCurrencyBlocked(context))
            throw new MigrationStepSkippedException("The orders extraction was skipped: currency " +
                context.Shop?.CurrencyCode + " conversion is blocked.");

        await BeginExtractAsync(context);

        // Keeps the page size between 1 and MaxHeavyPageSize; for example, a setting of 0 becomes
        // 1.
        var pageSize = Math.Min(Math.Max(context.Settings.PageSize, 1),
            PrestashopMigrationDefaults.MaxHeavyPageSize);

        // Filters come from the settings and the shop time zone. Each fetched page is flattened
        // through FlattenPageAsync, and the total is handed to EndExtractAsync.
        var total = await ExtractPagedAsync(context, PrestashopResources.Orders,
            MigrationSettingsService.BuildOrdersFilters(context.Settings, context.ShopTimeZone), null, pageSize,
            items => FlattenPageAsync(context, items));

        await EndExtractAsync(context, total);
    }

    /// <inheritdoc />
    public override async Task LoadAsync(MigrationContext context)
    {
        if (IsCurrencyBlocked(context))
            throw new MigrationStepSkippedException("The orders load was skipped: currency " +
                context.Shop?.CurrencyCode + " conversion is blocked.");

        // Preloads the id maps of the entity types that order lines and discounts are resolved
        // against, before any order is loaded.
        foreach (var entityType in new[]
        {
            PrestashopEntityType.Product, PrestashopEntityType.Combination, PrestashopEntityType.CartRule,
            PrestashopEntityType.CustomerGroup
        })
            await _services.MapService.PreloadAsync(context.StoreId, entityType);

        // Order roots are read in batches of LoadBatchOrders. Each batch goes through
        // PrepareBatchAsync once, then each of its rows goes through LoadOrderAsync.
        await LoadRootsAsync(context, [PrestashopEntityType.Order],
            PrestashopMigrationDefaults.LoadBatchOrders,
            batch => PrepareBatchAsync(context, batch),
            (row, json) => LoadOrderAsync(context, row, json));
    }

    #endregion
}
