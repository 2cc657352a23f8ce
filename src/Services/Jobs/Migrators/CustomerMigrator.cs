/*
 * Copies PrestaShop customers, and optionally their addresses, into nopCommerce in two phases.
 * ExtractAsync stages raw customer JSON page by page and attaches each page's addresses as child
 * rows keyed to their customer. LoadAsync walks the staged customers in batches. Before each
 * batch's rows are loaded, a batch callback fills the shared _addresses and _customersWithOrders
 * fields, so LoadCustomerAsync only sees correct data for rows of the batch just prepared. Each
 * customer is filtered, matched through the migration map or by email, then inserted or updated
 * with roles, a password, addresses, a newsletter subscription and a recovery marker, and finally
 * re-mapped with a content hash. Roles, group roles and the newsletter type are cached in the
 * migration context for the rest of the run.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Prestashop;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Tax;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Messages;
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates PrestaShop customers (and their addresses)
/// </summary>
public class CustomerMigrator : EntityMigratorBase
{
    /// <summary>
    /// Decides how generated passwords are stored and whether a blank username is filled from the
    /// email.
    /// </summary>
    protected readonly CustomerSettings _customerSettings;

    protected readonly IAddressService _addressService;
    protected readonly ICustomerService _customerService;
    protected readonly IEncryptionService _encryptionService;
    protected readonly INewsLetterSubscriptionService _newsLetterSubscriptionService;
    protected readonly INewsLetterSubscriptionTypeService _newsLetterSubscriptionTypeService;

    /// <summary>
    /// Numeric PrestaShop IDs of the current batch's customers that have at least one order. It is
    /// null when the orders filter is not requested or orders cannot be read, and it is replaced
    /// for every batch.
    /// </summary>
    protected HashSet<long> _customersWithOrders;
    /// <summary>
    /// Staged address rows of the current load batch, keyed by the parent customer's PrestaShop ID
    /// string; the whole dictionary is swapped out per batch.
    /// </summary>
    protected Dictionary<string, List<MigrationStaging>> _addresses = [];

    public CustomerMigrator(MigrationServices services,
        CustomerSettings customerSettings,
        IAddressService addressService,
        ICustomerService customerService,
        IEncryptionService encryptionService,
        INewsLetterSubscriptionService newsLetterSubscriptionService,
        INewsLetterSubscriptionTypeService newsLetterSubscriptionTypeService) : base(services)
    {
        _customerSettings = customerSettings;
        _addressService = addressService;
        _customerService = customerService;
        _encryptionService = encryptionService;
        _newsLetterSubscriptionService = newsLetterSubscriptionService;
        _newsLetterSubscriptionTypeService = newsLetterSubscriptionTypeService;
    }

    public override MigrationStepType StepType => MigrationStepType.Customers;

    /// <summary>
    /// Returns null for a blank system name. Otherwise the trimmed name, cut to 255 characters, is
    /// looked up first in the per-context "x-roles" cache and then in the database; a missing role
    /// is created active and non-system, named after the system name when no display name is given.
    /// The cache ignores case, so "Wholesale" and "wholesale" share one entry once either is
    /// cached.
    /// </summary>
    public async Task<CustomerRole> GetOrCreateRoleAsync(MigrationContext context, string systemName, string name)
    {
        if (string.IsNullOrWhiteSpace(systemName))
        {
            return null;
        }

        // Truncating before the cache lookup keeps the cache key identical to the SystemName that
        // is stored or queried.
        systemName = CommonHelper.EnsureMaximumLength(systemName.Trim(), 255);

        var roles = await context.GetOrAddAsync("x-roles",
            () => Task.FromResult(new Dictionary<string, CustomerRole>(StringComparer.OrdinalIgnoreCase)));

        if (roles.TryGetValue(systemName, out var cached))
        {
            return cached;
        }

        var role = await _customerService.GetCustomerRoleBySystemNameAsync(systemName);
        if (role == null)
        {
            role = new CustomerRole
            {
                Name = CommonHelper.EnsureMaximumLength(name ?? systemName, 255), SystemName = systemName,
                Active = true, IsSystemRole = false
            };
            await _customerService.InsertCustomerRoleAsync(role);
        }

        roles[systemName] = role;

        return role;
    }

    /// <summary>
    /// Resolves a PrestaShop group ID to the role it was migrated into, through the migration map.
    /// A map ID of 0 or less gives null, and that null is cached too, so an unmapped group costs
    /// one map lookup per context.
    /// </summary>
    protected async Task<CustomerRole> GetGroupRoleAsync(MigrationContext context, long groupId)
    {
        var groupRoles = await context.GetOrAddAsync("x-group-roles",
            () => Task.FromResult(new Dictionary<long, CustomerRole>()));
        if (groupRoles.TryGetValue(groupId, out var cached))
        {
            return cached;
        }

        var roleId = await _services.MapService.GetNopIdAsync(context.StoreId,
            PrestashopId.For(CustomerNames.PrestashopEntityType.CustomerGroup, groupId));
        var role = roleId > 0 ? await _customerService.GetCustomerRoleByIdAsync(roleId) : null;

        groupRoles[groupId] = role;

        return role;
    }

    /// <summary>
    /// Adds the mapping only when the role exists and the customer is not already in it by system
    /// name. The false argument makes membership in an inactive role count as well, which avoids a
    /// duplicate mapping row.
    /// </summary>
    protected async Task AddRoleAsync(Customer customer, CustomerRole role)
    {
        if (role == null || await _customerService.IsInCustomerRoleAsync(customer, role.SystemName, false))
        {
            return;
        }

        await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
        {
            CustomerId = customer.Id, CustomerRoleId = role.Id
        });
    }

    /// <summary>
    /// Generates and stores a password for a customer that must already have an Id. A fixed
    /// password is used only when that mode is selected and the setting is non-empty; otherwise 24
    /// random bytes are Base64-encoded, giving a 32-character string.
    /// </summary>
    protected async Task SetPasswordAsync(MigrationContext context, Customer customer)
    {
        var plainPassword = context.Settings.PasswordMode == PasswordMode.FixedPasswordFromSetting &&
                            !string.IsNullOrEmpty(context.Settings.FixedPassword)
            ? context.Settings.FixedPassword
            : Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));

        var password = new CustomerPassword
        {
            CustomerId = customer.Id, PasswordFormat = _customerSettings.DefaultPasswordFormat,
            CreatedOnUtc = DateTime.UtcNow
        };

        switch (_customerSettings.DefaultPasswordFormat)
        {
            case PasswordFormat.Clear:
                password.Password = plainPassword;
                break;
            case PasswordFormat.Encrypted:
                password.Password = _encryptionService.EncryptText(plainPassword);
                break;
            case PasswordFormat.Hashed:
                // Hashed storage gets a fresh salt for every password, and the hash algorithm
                // comes from HashedPasswordFormat.
                var saltKey = _encryptionService.CreateSaltKey(NopCustomerServicesDefaults.PasswordSaltKeySize);
                password.PasswordSalt = saltKey;
                password.Password =
                    _encryptionService.CreatePasswordHash(plainPassword, saltKey, _customerSettings.HashedPasswordFormat);
                break;
        }

        await _customerService.InsertCustomerPasswordAsync(password);
    }

    /// <summary>
    /// The page size is clamped to 1..MaxPageSize, so a configured 0 becomes 1. Each page of
    /// customers is turned into staging rows. With address import on, that page's addresses are
    /// fetched by filtering on their customer ID and staged as Address rows whose parent is the
    /// customer's PrestashopId.
    /// </summary>
    public async override Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        var settings = context.Settings;
        var pageSize = Math.Clamp(settings.PageSize, 1, PrestashopMigrationDefaults.MaxPageSize);
        var extracted = await ExtractPagedAsync(context, PrestashopResources.Customers,
            MigrationSettingsService.BuildCustomersFilters(settings),
            null, pageSize,
            toRows: async items =>
            {
                // The row index is the item's position within the current page.
                var rows = items.Select((item, index) => NewRow(context, PrestashopEntityType.Customer,
                    PrestashopId.For(CustomerNames.PrestashopEntityType.Customer, PrestashopJson.Id(item)), null, index,
                    item.GetRawText())).ToList();
                if (settings.ImportAddresses)
                {
                    // Customer IDs are formatted with the invariant culture so the filter values
                    // carry no locale-specific digits or separators; an address without a customer
                    // ID is attached to customer 0.
                    rows.AddRange(await ExtractChildrenAsync(context, PrestashopResources.Addresses, CustomerNames.Id_Customer,
                        items.Select(item => PrestashopJson.Id(item).ToString(CultureInfo.InvariantCulture)),
                        PrestashopEntityType.Address, address => PrestashopId.For(CustomerNames.PrestashopEntityType.Customer, PrestashopJson.Long(address, CustomerNames.Id_Customer) ?? 0)));
                }

                return rows;
            });

        await EndExtractAsync(context, extracted);
    }

    /// <summary>
    /// Reads the subscription flag stored in a previous run's map entry. It is true only when
    /// ExtraJson is an object holding a boolean true under the subscribed key; a null map, empty
    /// text, malformed JSON or a non-boolean value all give false.
    /// </summary>
    public static bool ReadNewsletterFlag(MigrationMap map)
    {
        if (string.IsNullOrEmpty(map?.ExtraJson))
        {
            return false;
        }

        try
        {
            return JsonNode.Parse(map.ExtraJson) is JsonObject extra &&
                   extra[CustomerNames.NewsletterSubscribed] is JsonValue subscribed && subscribed.TryGetValue<bool>(out var value) && value;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true only when a new subscription row is inserted. The subscription type is resolved
    /// once per context as the store's type with the lowest DisplayOrder. With no type at all, a
    /// single warning is logged and nothing is subscribed. An existing subscription for the same
    /// email, store and type is reactivated if needed, but it still returns false.
    /// </summary>
    protected async Task<bool> SubscribeAsync(MigrationContext context, string email, int languageId,
        DateTime createdOnUtc)
    {
        var typeId = await context.GetOrAddAsync("x-newsletter-type", async () =>
        {
            var types =
                await _newsLetterSubscriptionTypeService.GetAllNewsLetterSubscriptionTypesAsync(context.StoreId);
            return types.OrderBy(type => type.DisplayOrder).FirstOrDefault()?.Id ?? 0;
        });

        if (typeId == 0)
        {
            await WarnOnceAsync(context, "missing-newsletter-type", "No newsletter subscription type exists in nopCommerce. Enable the newsletter subscription plugin in nopCommerce to import subscriptions.");
            return false;
        }

        var existing = (await _newsLetterSubscriptionService.GetNewsLetterSubscriptionsByEmailAsync(email,
            context.StoreId, typeId)).FirstOrDefault();
        if (existing != null)
        {
            if (!existing.Active)
            {
                existing.Active = true;
                await _newsLetterSubscriptionService.UpdateNewsLetterSubscriptionAsync(existing, false);
            }

            return false;
        }

        await _newsLetterSubscriptionService.InsertNewsLetterSubscriptionAsync(new NewsLetterSubscription
        {
            NewsLetterSubscriptionGuid = Guid.NewGuid(), Email = CommonHelper.EnsureMaximumLength(email, 255),
            Active = true, StoreId = context.StoreId, CreatedOnUtc = createdOnUtc, LanguageId = languageId,
            TypeId = typeId
        }, false);

        return true;
    }

    /// <summary>
    /// Builds (or reuses) a nopCommerce address for each of the customer's PrestaShop addresses and links it.
    /// </summary>
    protected async Task<IList<(Address Address, JsonElement Source)>> SaveAddressesAsync(MigrationContext context, Customer customer, string customerId)
    {
        // Each result pairs the saved nopCommerce address with its PrestaShop JSON so the caller
        // can read fields such as the VAT number later. The list is empty when address import is
        // off or the customer has no staged addresses.
        var result = new List<(Address, JsonElement)>();
        if (!context.Settings.ImportAddresses || !_addresses.TryGetValue(customerId, out var rows))
        {
            return result;
        }

        var existing = await _customerService.GetAddressesByCustomerIdAsync(customer.Id);
        // Rows are processed by ascending numeric PrestaShop ID, so the caller's "first" address
        // is the one with the lowest source ID.
        foreach (var row in rows.OrderBy(row => PrestashopId.NumericId(row.PrestashopId)))
        {
            var json = PrestashopJson.Parse(row.Json);
            // Deleted PrestaShop addresses are neither imported nor mapped.
            if (PrestashopJson.Bool(json, CustomerNames.Deleted))
            {
                continue;
            }

            // Adapts WarnOnceAsync to the callback shape that the address builder expects.
            Task warn(string key, string message) => WarnOnceAsync(context, key, message);
            var built = await _services.AddressHelper.BuildAsync(json, context.Shop, customer.Email, $"{customer.FirstName} {customer.LastName}", warn);
            var map = await _services.MapService.GetAsync(context.StoreId, row.PrestashopId);
            // A mapped address is reused only if it is still among the customer's current
            // addresses; otherwise matching falls through to comparing content.
            var existingAddress = map?.NopEntityId > 0 ? existing.FirstOrDefault(address => address.Id == map.NopEntityId) : null;

            // Two PrestaShop addresses may normalise to the same nopCommerce address; reuse the one the customer
            // already has instead of adding a duplicate. The mapping for this row itself is still saved below.
            existingAddress ??= existing.FirstOrDefault(address => AddressHelper.AddressesEqual(address, built));
            // When a match is found the customer keeps its existing address record; only the else
            // branch inserts a new address and links it to the customer.
            if (existingAddress != null)
            {
                // Only a mapped address is refreshed in place; an unmapped equal address is reused as it is.
                if (map != null)
                {
                    existingAddress.FirstName = built.FirstName;
                    existingAddress.LastName = built.LastName;
                    existingAddress.Email = built.Email;
                    existingAddress.Company = built.Company;
                    existingAddress.CountryId = built.CountryId;
                    existingAddress.StateProvinceId = built.StateProvinceId;
                    existingAddress.City = built.City;
                    existingAddress.Address1 = built.Address1;
                    existingAddress.Address2 = built.Address2;
                    existingAddress.ZipPostalCode = built.ZipPostalCode;
                    existingAddress.PhoneNumber = built.PhoneNumber;
                    await _addressService.UpdateAddressAsync(existingAddress);
                }
            }
            else
            {
                await _addressService.InsertAddressAsync(built);
                await _customerService.InsertCustomerAddressAsync(customer, built);
                existingAddress = built;
            }

            result.Add((existingAddress, json));

            var extraJson = new JsonObject
            {
                [CustomerNames.Alias] = PrestashopJson.Str(json, CustomerNames.Alias),
                [CustomerNames.VatNumber] = PrestashopJson.Str(json, CustomerNames.VatNumber),
                [CustomerNames.Dni] = PrestashopJson.Str(json, CustomerNames.Dni)
            };

            // An existing map keeps its ownership flag. Without a map, the address counts as
            // plugin-owned only when it was inserted here, i.e. when existingAddress is the built
            // object. For example, an unmapped row that equals an address the customer already had
            // is saved as not created by the plugin.
            var ownedAddress = map?.CreatedByPlugin ?? ReferenceEquals(existingAddress, built);
            // The mapping is saved for reused addresses too, so a later run finds them by map; the
            // parent entity is the nopCommerce customer.
            await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.Address, row.PrestashopId,
                CustomerNames.AddressTable, existingAddress.Id, context.Run.Id, createdByPlugin: ownedAddress, parentNopEntityId: customer.Id,
                extraJson: extraJson.ToJsonString());
        }

        return result;
    }

    /// <summary>
    /// Returns null, meaning "no order information", unless the password mode queues recovery and
    /// recovery is limited to customers with orders, or when the orders resource fails the read
    /// probe. Customer IDs are queried in chunks of ChildIdsPerRequest, so N IDs take ceil(N /
    /// chunk) requests. An API error in any chunk throws away the partial set and returns null.
    /// </summary>
    protected async Task<HashSet<long>> GetCustomersWithOrdersAsync(MigrationContext context, IList<MigrationStaging> batch)
    {
        var settings = context.Settings;
        if (settings.PasswordMode != PasswordMode.RandomPasswordAndQueuePasswordRecovery || !settings.SendPasswordRecoveryOnlyToCustomersWithOrders)
        {
            return null;
        }

        if (!await CanReadAsync(context, CustomerNames.OrdersResource, CustomerNames.OrdersProbe))
        {
            return null;
        }

        var customerIds = batch.Select(row => PrestashopId.NumericId(row.PrestashopId))
            .Where(id => id > 0)
            .Distinct()
            .ToList();

        var result = new HashSet<long>();
        try
        {
            foreach (var chunk in customerIds.Chunk(PrestashopMigrationDefaults.ChildIdsPerRequest))
            {
                var filters = new Dictionary<string, string>
                {
                    [CustomerNames.OrderCustomerId] = PrestashopResources.ListFilter(chunk)
                };
                foreach (var order in await _services.Source.GetAllAsync(settings, CustomerNames.OrdersResource, filters,
                             context.CancellationToken, null, CustomerNames.OrdersDisplay))
                {
                    // An order without a customer ID adds 0, which matches no customer because IDs
                    // of 0 or less were filtered out.
                    result.Add(PrestashopJson.Long(order, CustomerNames.OrderCustomerId) ?? 0);
                }
            }
        }
        catch (PrestashopApiException ex)
        {
            await WarnOnceAsync(context, "orders-unreadable", $"PrestaShop orders could not be read ({ex.Message}); no password recovery is queued for customers of this batch.");
            return null;
        }

        return result;
    }

    /// <summary>
    /// Group mappings are preloaded before any row reaches GetGroupRoleAsync. For every batch of
    /// staged customers, the batch callback gathers the batch's staged addresses, looks up map
    /// entries for all customer and address IDs together and computes the customers with orders.
    /// Only then is each row passed to LoadCustomerAsync.
    /// </summary>
    public override async Task LoadAsync(MigrationContext context)
    {
        await _services.MapService.PreloadAsync(context.StoreId, PrestashopEntityType.CustomerGroup);
        await LoadRootsAsync(context, [PrestashopEntityType.Customer], PrestashopMigrationDefaults.LoadBatchCustomers,
            async batch =>
            {
                var ids = batch.Select(row => row.PrestashopId).ToList();
                var children = await _services.StagingService.GetChildrenAsync(context.Run.Id, ids
                    , PrestashopEntityType.Address);
                // ParentId holds the customer PrestashopId that was set at extraction, so each
                // row's addresses can be found by its own PrestashopId.
                _addresses = children.GroupBy(row => row.ParentId).ToDictionary(group => group.Key, group => group.ToList());
                await _services.MapService.GetManyAsync(context.StoreId, ids
                    .Concat(children.Select(row => row.PrestashopId)));

                // Which of this batch's customers have placed orders. Used to queue password recovery only for
                // customers with orders when the settings ask for it.
                _customersWithOrders = await GetCustomersWithOrdersAsync(context, batch);
            },
            (row, json) => LoadCustomerAsync(context, row, json));
    }

    /// <summary>
    /// Loads one staged customer. Rows are skipped in this order: deleted, inactive (a missing
    /// active flag counts as active), then guest, each unless the matching import setting allows
    /// it. The method returns Inserted, Updated or Skipped with the nopCommerce customer ID where
    /// one is known.
    /// </summary>
    protected async Task<LoadResult> LoadCustomerAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        var prestashopId = PrestashopJson.Id(json);
        var deleted = PrestashopJson.Bool(json, CustomerNames.DeletedJson);
        if (deleted && !settings.ImportDeletedCustomers)
        {
            return LoadResult.Skipped(CustomerNames.SkippedDeleted, 0);
        }

        if (!PrestashopJson.Bool(json, CustomerNames.Active, true) && !settings.ImportInactiveCustomers)
        {
            return LoadResult.Skipped(CustomerNames.SkippedInactive, 0);
        }

        var guest = PrestashopJson.Bool(json, CustomerNames.IsGuest);
        if (guest && !settings.ImportGuestCustomersAsGuests)
        {
            return LoadResult.Skipped(CustomerNames.SkippedGuest, 0);
        }

        // The email is trimmed and lower-cased. An empty email, or an invalid one when invalid
        // emails are not allowed, is replaced by a placeholder built from the prefix, the numeric
        // PrestaShop ID, the suffix and the domain, which makes it unique per source customer. A
        // warning is logged only when there was an actual value to reject.
        var email = PrestashopJson.Str(json, CustomerNames.EmailJson)?.Trim().ToLowerInvariant();
        var placeholderEmail = false;
        if (string.IsNullOrEmpty(email) || (!CommonHelper.IsValidEmail(email) && !settings.AllowInvalidEmails))
        {
            if (!string.IsNullOrEmpty(email))
            {
                await WarnAsync(context, $"Invalid email '{email}' for PrestaShop customer {prestashopId}; using a placeholder address.", PrestashopEntityType.Customer, row.PrestashopId);
            }

            email = $"{CustomerNames.PlaceholderPrefix}{prestashopId.ToString(CultureInfo.InvariantCulture)}{CustomerNames.PlaceholderSuffix}{PrestashopMigrationDefaults.PlaceholderEmailDomain}";
            placeholderEmail = true;
        }

        var modified = context.PsDate(json, CustomerNames.DateUpd);

        var addresses = _addresses.TryGetValue(row.PrestashopId, out var childRows) ? childRows.Select(address => address.Json) : [];
        // The hash covers the customer JSON plus its address JSON joined by newlines, so a change
        // to an address alone also makes ShouldUpdate report a change.
        var combinedHash = MigrationMapService.GetContentHash(row.Json + string.Join("\n", addresses));

        var map = await _services.MapService.GetAsync(context.StoreId, row.PrestashopId);
        var existing = map?.NopEntityId > 0 ? await _customerService.GetCustomerByIdAsync(map.NopEntityId) : null;
        // A deleted customer that the plugin created is left deleted and the row is skipped. A
        // deleted customer the plugin did not create is treated as unmapped, and matching
        // continues by email.
        if (existing?.Deleted == true && map.CreatedByPlugin)
        {
            return await SkipDeletedCustomerAsync(context, row, existing);
        }

        if (existing?.Deleted == true)
        {
            existing = null;
        }

        // With an unchanged source, judged by the map, modification date and hash, the row is
        // skipped but still reports the mapped customer's ID.
        if (existing != null && !ShouldUpdate(context, map, modified, combinedHash))
        {
            return LoadResult.Skipped(nopEntityId: existing.Id);
        }

        // Without a map entry the customer is presumed plugin-created; with one, the stored flag
        // is kept.
        var pluginCreated = map?.CreatedByPlugin ?? true;
        // No usable mapped customer: fall back to a nopCommerce customer with the same email. Such a customer
        // counts as pre-existing only when this PrestaShop customer has no mapping yet.
        if (existing == null)
        {
            existing = await _customerService.GetCustomerByEmailAsync(email);
            // The email match is the same deleted customer the map already points to, so it is
            // skipped the same way as a deleted mapped customer.
            if (existing is { Deleted: true } && existing.Id == map?.NopEntityId)
            {
                return await SkipDeletedCustomerAsync(context, row, existing);
            }

            if (existing?.Deleted == true)
            {
                // A different deleted customer with this email is only reused when overwriting is
                // enabled; it is then undeleted further down.
                if (!settings.OverwriteExisting)
                {
                    await WarnAsync(context, $"Email {email} belongs to a deleted nopCommerce customer; the PrestaShop customer is skipped. Enable overwriting existing records to restore and reuse that customer.", PrestashopEntityType.Customer, row.PrestashopId, existing.Id);
                    return LoadResult.Skipped(CustomerNames.SkippedMatchesDeletedCustomer, 0);
                }

                await WarnAsync(context, $"Email {email} belongs to a deleted nopCommerce customer; that customer is restored and updated from PrestaShop.", PrestashopEntityType.Customer, row.PrestashopId, existing.Id);
            }

            // An email match with no map entry is a customer that existed before the migration, so
            // its profile is not synced unless overwriting is on. An email match for a mapped row
            // keeps the map's flag.
            if (existing != null && map == null)
            {
                pluginCreated = false;
            }
        }

        if (existing?.Deleted == true)
        {
            existing.Deleted = false;
        }

        var isNew = existing == null;
        var now = DateTime.UtcNow;
        if (isNew)
        {
            // A new customer is inserted and mapped at once so that its Id exists for roles,
            // passwords and addresses. The final map save at the end adds the hash, date and extra
            // data.
            existing = new Customer
            {
                CustomerGuid = Guid.NewGuid(), Email = CommonHelper.EnsureMaximumLength(email, 1000),
                Active = true, CreatedOnUtc = now, LastActivityDateUtc = now
            };
            await _customerService.InsertCustomerAsync(existing);
            await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.Customer, row.PrestashopId,
                CustomerNames.TableName, existing.Id, context.Run.Id, true, email, 0, null, null);
        }

        var groupId = PrestashopJson.Long(json, CustomerNames.PrestashopJsonProperties.Id_Default_Group_Customer) ?? 0;
        // Without shop group data, the numeric group ID is used as the group's name in the admin
        // comment.
        var groupName = context.Shop != null && context.Shop.Groups.TryGetValue(groupId, out var psGroup)
            ? psGroup.Name
            : groupId.ToString(CultureInfo.InvariantCulture);
        var active = PrestashopJson.Bool(json, CustomerNames.Active, true);

        // Profile fields. Re-sync when the record is new, was created by this plugin or overwriting is enabled;
        // otherwise respect manual changes made inside nopCommerce.
        var syncProfile = isNew || pluginCreated || settings.OverwriteExisting;
        if (syncProfile)
        {
            existing.Email = CommonHelper.EnsureMaximumLength(email, 1000);
            // A username is filled in from the email only when usernames are enabled and the
            // customer has none yet.
            if (_customerSettings.UsernamesEnabled && string.IsNullOrEmpty(existing.Username))
            {
                existing.Username = existing.Email;
            }

            existing.FirstName = CommonHelper.EnsureMaximumLength(PrestashopJson.Str(json, CustomerNames.FirstName)?.Trim(), 1000);
            existing.LastName = CommonHelper.EnsureMaximumLength(PrestashopJson.Str(json, CustomerNames.LastName)?.Trim(), 1000);
            // Only 1 and 2 change the gender; any other value or a missing ID keeps the current
            // one. First and last name are always written during a sync, while birthday, company
            // and language keep their current values when PrestaShop supplies none.
            existing.Gender = PrestashopJson.Int(json, CustomerNames.Id_Gender) switch
            {
                1 => CustomerNames.GenderMale, 2 => CustomerNames.GenderFemale, _ => existing.Gender
            };
            existing.DateOfBirth = PrestashopJson.PsDate(json, CustomerNames.Birthday, null) ?? existing.DateOfBirth;
            existing.Company = CommonHelper.EnsureMaximumLength(PrestashopJson.Str(json, CustomerNames.Company), 1000) ?? existing.Company;
            existing.LanguageId = context.GetNopLanguageId(PrestashopJson.Long(json, CustomerNames.Id_Lang) ?? 0) ?? existing.LanguageId;

            if (context.Shop?.Groups.TryGetValue(groupId, out var group) == true)
            {
                // A price display method of 0 maps to tax-inclusive display, and any other value
                // maps to tax-exclusive.
                existing.TaxDisplayType = group.PriceDisplayMethod == 0 ? TaxDisplayType.IncludingTax : TaxDisplayType.ExcludingTax;
            }

            // Build the admin comment from the import notes.
            var comment = new StringBuilder($"Imported from PrestaShop customer #{prestashopId}; group: {groupName}");
            // Blank values and the zero and zero-date markers are left out so PrestaShop's empty
            // defaults do not clutter the comment.
            void append(string label, string value)
            {
                if (!string.IsNullOrWhiteSpace(value) && value != CustomerNames.Zero && value != CustomerNames.ZeroDate)
                {
                    comment.Append($"\n{label}: {value.Trim()}");
                }
            }

            if (guest)
            {
                append(CustomerNames.PrestashopJsonProperties.IsGuest, CustomerNames.True);
            }

            if (deleted)
            {
                append(CustomerNames.PrestashopJsonProperties.DeletedJson, CustomerNames.True);
            }

            if (!active)
            {
                append(CustomerNames.PrestashopJsonProperties.Inactive, CustomerNames.True);
            }

            append(CustomerNames.PrestashopJsonProperties.SiretJson, PrestashopJson.Str(json, CustomerNames.Siret));
            append(CustomerNames.PrestashopJsonProperties.SecureKeyJson, PrestashopJson.Str(json, CustomerNames.SecureKeyJson));
            append(CustomerNames.LastPasswdGenJson, PrestashopJson.Str(json, CustomerNames.LastPasswdGenJson));
            if (PrestashopJson.Bool(json, CustomerNames.NewsletterJson))
            {
                append(CustomerNames.NewsletterJson, CustomerNames.True);
            }

            append(CustomerNames.PrestashopJsonProperties.ReferrerJson, PrestashopJson.Str(json, CustomerNames.ReferrerJson));
            append(CustomerNames.PrestashopJsonProperties.OptinJson, PrestashopJson.Str(json, CustomerNames.OptinJson));
            append(CustomerNames.PrestashopJsonProperties.IpRegistrationNewsletterJson, PrestashopJson.Str(json, CustomerNames.IpRegistrationNewsletterJson));
            if (!string.IsNullOrWhiteSpace(PrestashopJson.Str(json, CustomerNames.Note)))
            {
                comment.Append(Environment.NewLine).Append(PrestashopJson.Str(json, CustomerNames.Note));
            }

            // The admin comment is rebuilt and replaced on every profile sync, not appended to.
            existing.AdminComment = comment.ToString();

            // PrestaShop's active flag is applied to plugin-created customers; other customers are only ever activated.
            if (active || pluginCreated)
            {
                // For example, an inactive PrestaShop customer matched to a pre-existing active
                // nopCommerce customer leaves that customer active.
                existing.Active = active;
            }

            // The registration store is set only when the customer has none yet.
            existing.RegisteredInStoreId = existing.RegisteredInStoreId > 0 ? existing.RegisteredInStoreId : context.StoreId;
            existing.LastActivityDateUtc = modified ?? now;
        }

        if (isNew)
        {
            // The creation date comes from PrestaShop only for new customers, so existing
            // customers keep theirs.
            existing.CreatedOnUtc = context.PsDate(json, CustomerNames.DateAdd) ?? now;
        }

        // The password cannot be migrated (PrestaShop passwords are not recoverable).
        var needsPassword = !guest && (isNew || await _customerService.GetCurrentPasswordAsync(existing.Id) == null);
        if (needsPassword)
        {
            // Require a password change unless a fixed password is configured or the email is a placeholder.
            existing.MustChangePassword = settings.PasswordMode != PasswordMode.FixedPasswordFromSetting && !placeholderEmail;
        }

        // Profile changes are saved before roles and passwords are added, because those later
        // steps refer to the saved customer.
        await _customerService.UpdateCustomerAsync(existing);
        var customer = existing;

        // Role assignments. The default "Registered" role applies to all web-registered customers, the
        // "Guests" role to a guest imported as a guest; PrestaShop's associated groups add to that.
        var registered = await GetOrCreateRoleAsync(context, guest ? NopCustomerDefaults.GuestsRoleName : NopCustomerDefaults.RegisteredRoleName, null);
        await AddRoleAsync(customer, registered);
        // The configured default role is added unless it is the Registered role, compared ignoring
        // case, which was handled just above.
        if (!string.IsNullOrWhiteSpace(settings.DefaultCustomerRoleSystemName) && !string.Equals(settings.DefaultCustomerRoleSystemName.Trim(), NopCustomerDefaults.RegisteredRoleName, StringComparison.OrdinalIgnoreCase))
        {
            var configured = await GetOrCreateRoleAsync(context, settings.DefaultCustomerRoleSystemName, settings.DefaultCustomerRoleSystemName);
            await AddRoleAsync(customer, configured);
        }

        // A customer holding both Guests and Registered loses the Guests mapping, for example a
        // former guest now imported as a registered customer. A guest imported as a guest is not
        // registered, so it keeps its Guests role.
        var guestRole = await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.GuestsRoleName);
        if (guestRole != null && (await _customerService.IsInCustomerRoleAsync(customer, NopCustomerDefaults.GuestsRoleName, false)) && await _customerService.IsRegisteredAsync(customer, false))
        {
            await _customerService.RemoveCustomerRoleMappingAsync(customer, guestRole);
        }

        if (needsPassword)
        {
            await SetPasswordAsync(context, customer);
        }

        // Groups: the default group plus the associated groups.
        var groupIds = new[] { groupId }.Concat(PrestashopJson.AssocIds(json, CustomerNames.Groups))
            .Where(id => id > 0)
            .Distinct();
        var unmappedGroup = false;
        // The default group and the associated groups, positive and without duplicates, each add
        // their migrated role. A group without a role marks the customer as having an unmapped
        // group, except for the shop's unidentified and guest groups; when shop data is missing,
        // every unmapped group counts.
        foreach (var psGroupId in groupIds)
        {
            var role = await GetGroupRoleAsync(context, psGroupId);
            if (role != null)
            {
                await AddRoleAsync(customer, role);
            }
            else if (context.Shop == null || (psGroupId != context.Shop.UnidentifiedGroupId && psGroupId != context.Shop.GuestGroupId))
            {
                unmappedGroup = true;
            }
        }

        // The warning is raised once per context and only when group import is enabled, since
        // unmapped groups are expected otherwise.
        if (unmappedGroup && settings.ImportCustomerGroups)
        {
            await WarnOnceAsync(context, "x-group-roles", CustomerNames.WarnMissingCustomerGroupMapping);
        }

        // The extra role is created on demand and added to every loaded customer when configured.
        if (!string.IsNullOrWhiteSpace(settings.ExtraCustomerRoleSystemName))
        {
            var extra = await GetOrCreateRoleAsync(context, settings.ExtraCustomerRoleSystemName, settings.ExtraCustomerRoleSystemName);
            await AddRoleAsync(customer, extra);
        }

        // Addresses.
        var built = await SaveAddressesAsync(context, customer, row.PrestashopId);
        // Contact fields are copied from the first address, the one with the lowest PrestaShop ID,
        // when the profile is synced or the customer has no billing address yet. A missing country
        // or state becomes 0, and the company is only filled when empty.
        if (built.Any() && (syncProfile || customer.BillingAddressId == null))
        {
            var first = built[0].Address;
            customer.BillingAddressId = first.Id;
            customer.ShippingAddressId = first.Id;
            customer.StreetAddress = first.Address1;
            customer.StreetAddress2 = first.Address2;
            customer.City = first.City;
            customer.ZipPostalCode = first.ZipPostalCode;
            customer.CountryId = first.CountryId ?? 0;
            customer.StateProvinceId = first.StateProvinceId ?? 0;
            customer.Phone = first.PhoneNumber;
            if (string.IsNullOrEmpty(customer.Company))
            {
                customer.Company = first.Company;
            }

            // PrestaShop keeps VAT numbers on addresses; take the first one found when the customer has none yet.
            var vatNumber = built.Select(item => PrestashopJson.Str(item.Source, CustomerNames.Vat_Number)?.Trim())
                .FirstOrDefault(value => !string.IsNullOrEmpty(value));
            if (string.IsNullOrEmpty(customer.VatNumber) && !string.IsNullOrEmpty(vatNumber))
            {
                customer.VatNumber = CommonHelper.EnsureMaximumLength(vatNumber, 1000);
                // A copied VAT number starts as Unknown because it has not been validated in
                // nopCommerce.
                customer.VatNumberStatus = VatNumberStatus.Unknown;
            }

            await _customerService.UpdateCustomerAsync(customer);
        }

        // Newsletter subscription.
        var subscribedNow = ReadNewsletterFlag(map);
        // Placeholder emails are never subscribed. The email is checked again because
        // AllowInvalidEmails can let an invalid address reach the customer record.
        if (settings.ImportNewsletterSubscriptions && PrestashopJson.Bool(json, CustomerNames.NewsletterJson) && !placeholderEmail)
        {
            if (CommonHelper.IsValidEmail(customer.Email))
            {
                // Language falls back from the customer's language to the context default and then
                // 0. The date falls back from the newsletter date to the account creation date and
                // then to now.
                subscribedNow |= await SubscribeAsync(context, customer.Email, customer.LanguageId ?? context.DefaultLanguage?.Id ?? 0,
                    context.PsDate(json, CustomerNames.NewsletterDateAdd) ?? context.PsDate(json, CustomerNames.DateAdd) ?? now);
            }
            else
            {
                await WarnAsync(context, $"Invalid email '{customer.Email}' for PrestaShop customer {prestashopId}; it cannot be subscribed to the newsletter.", PrestashopEntityType.Customer, row.PrestashopId, customer.Id);
            }
        }

        // Mark the customer for the password recovery job.
        if (needsPassword && !placeholderEmail && settings.PasswordMode == PasswordMode.RandomPasswordAndQueuePasswordRecovery && (!settings.SendPasswordRecoveryOnlyToCustomersWithOrders || (_customersWithOrders?.Contains(prestashopId) ?? false)))
        {
            await _services.GenericAttributeService.SaveAttributeAsync(customer, PrestashopMigrationDefaults.PasswordRecoveryPendingAttribute, context.Run.Id);
        }

        var extraJson = new JsonObject
        {
            [CustomerNames.IsGuest] = guest, [CustomerNames.GuestJson] = guest,
            [CustomerNames.DeletedJson] = deleted, [CustomerNames.PrestashopJsonProperties.Id_Default_Group_Customer] = groupId, [CustomerNames.EmailPlaceholderJson] = placeholderEmail,
            [CustomerNames.NewsletterSubscribed] = subscribedNow
        };

        // This final save records the ownership, email handle, modification date and combined hash
        // that the next run's ShouldUpdate compares against.
        await _services.MapService.SaveAsync(context.StoreId, PrestashopEntityType.Customer, row.PrestashopId,
            CustomerNames.TableName, customer.Id, context.Run.Id, createdByPlugin: pluginCreated, handle: customer.Email,
            prestashopUpdatedAtUtc: modified, contentHash: combinedHash, extraJson: extraJson.ToJsonString());

        return isNew ? LoadResult.Inserted(customer.Id) : LoadResult.Updated(customer.Id);
    }

    /// <summary>
    /// Warns and returns Skipped that still carries the deleted customer's ID, so the result points
    /// at the customer that blocks the import.
    /// </summary>
    protected async Task<LoadResult> SkipDeletedCustomerAsync(MigrationContext context, MigrationStaging row, Customer customer)
    {
        await WarnAsync(context, $"This PrestaShop customer is already mapped to deleted plugin-created nopCommerce customer {customer.Id}; reactivate the customer in nopCommerce to import this source again.", PrestashopEntityType.Customer, row.PrestashopId, customer.Id);
        return LoadResult.Skipped(CustomerNames.SkippedMappedToDeletedCustomer, customer.Id);
    }
}
