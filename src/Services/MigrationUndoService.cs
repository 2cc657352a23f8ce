/*
 * Reverses what one import run, or every import run of the store, recorded in the migration map:
 * each map row points to a Nop entity, and each is either deleted, restored, or only unlinked.
 * UndoAsync is the entry point. It reads the options, prepares the Undo step, stops resumable
 * imports, and clears redirects and staging rows. It then calls UndoTypesAsync once per group of
 * entity types, in a fixed order, handing it a per-row delegate. UndoTypesAsync pages through map
 * rows, adds each outcome to the counters of the shared context.Step, and deletes the rows it
 * handled. In soft mode entities go through the Nop service delete; hard mode also removes rows
 * and traces through repositories. Progress and heartbeat go through SaveProgressAsync, and cancel
 * or pause requests are polled between batches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs.Migrators;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Topics;
using Nop.Core.Domain.Vendors;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Seo;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Services.Topics;
using Nop.Services.Vendors;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services
{
    /// <summary>
    /// Сервис отмены импорта.
    /// </summary>
    public class MigrationUndoService
    {
        #region Поля
        // Сервисы Nop.
        protected readonly IAddressService _addressService;
        protected readonly ICategoryService _categoryService;
        protected readonly ICustomerService _customerService;
        protected readonly IDiscountService _discountService;
        protected readonly IDownloadService _downloadService;
        protected readonly IManufacturerService _manufacturerService;
        protected readonly IOrderService _orderService;
        protected readonly IPictureService _pictureService;
        protected readonly IProductAttributeService _productAttributeService;
        protected readonly IProductService _productService;
        // Репозитории Nop.
        protected readonly IRepository<Address> _addressRepository;
        /// <summary>
        /// Repositories serve two purposes: removing rows outright in hard mode after the service
        /// delete has run, and building usage checks composed as subqueries.
        /// </summary>
        protected readonly IRepository<Category> _categoryRepository;
        protected readonly IRepository<Customer> _customerRepository;
        protected readonly IRepository<CustomerCustomerRoleMapping> _customerRoleMappingRepository;
        protected readonly IRepository<GenericAttribute> _genericAttributeRepository;
        protected readonly IRepository<LocalizedProperty> _localizedPropertyRepository;
        protected readonly IRepository<Manufacturer> _manufacturerRepository;
        protected readonly IRepository<NewsLetterSubscription> _newsLetterSubscriptionRepository;
        protected readonly IRepository<Order> _orderRepository;
        protected readonly IRepository<OrderItem> _orderItemRepository;
        protected readonly IRepository<Product> _productRepository;
        protected readonly IRepository<ProductAttributeMapping> _productAttributeMappingRepository;
        protected readonly IRepository<StoreMapping> _storeMappingRepository;
        protected readonly IRepository<UrlRecord> _urlRecordRepository;
        protected readonly IRepository<Vendor> _vendorRepository;
        protected readonly IShipmentService _shipmentService;
        protected readonly ISpecificationAttributeService _specificationAttributeService;
        /// <summary>
        /// Cleared once, after every pass of UndoAsync has finished, so cached Nop entities do not
        /// outlive the rows removed beneath them.
        /// </summary>
        protected readonly IStaticCacheManager _staticCacheManager;
        protected readonly ITaxCategoryService _taxCategoryService;
        protected readonly ITopicService _topicService;
        protected readonly IVendorService _vendorService;
        // Кастомные сервисы.
        protected readonly MenuHelper _menuHelper;
        protected readonly MigrationLogService _logService;
        /// <summary>
        /// Supplies the map rows for each pass and deletes the handled ones; its own cache is
        /// cleared at the end of UndoAsync.
        /// </summary>
        protected readonly MigrationMapService _mapService;
        protected readonly MigrationRedirectService _redirectService;
        protected readonly MigrationRunService _runService;
        protected readonly MigrationStagingService _stagingService;
        #endregion

        #region Конструктор
        /// <summary>
        /// Only stores the dependencies; no work happens until UndoAsync is called.
        /// </summary>
        public MigrationUndoService(IAddressService addressService,
            ICategoryService categoryService,
            ICustomerService customerService,
            IDiscountService discountService,
            IDownloadService downloadService,
            IManufacturerService manufacturerService,
            IOrderService orderService,
            IPictureService pictureService,
            IProductAttributeService productAttributeService,
            IProductService productService,
            IRepository<Address> addressRepository,
            IRepository<Category> categoryRepository,
            IRepository<Customer> customerRepository,
            IRepository<CustomerCustomerRoleMapping> customerRoleMappingRepository,
            IRepository<GenericAttribute> genericAttributeRepository,
            IRepository<LocalizedProperty> localizedPropertyRepository,
            IRepository<Manufacturer> manufacturerRepository,
            IRepository<NewsLetterSubscription> newsLetterSubscriptionRepository,
            IRepository<Order> orderRepository,
            IRepository<OrderItem> orderItemRepository,
            IRepository<Product> productRepository,
            IRepository<ProductAttributeMapping> productAttributeMappingRepository,
            IRepository<StoreMapping> storeMappingRepository,
            IRepository<UrlRecord> urlRecordRepository,
            IRepository<Vendor> vendorRepository,
            IShipmentService shipmentService,
            ISpecificationAttributeService specificationAttributeService,
            IStaticCacheManager staticCacheManager,
            ITaxCategoryService taxCategoryService,
            ITopicService topicService,
            IVendorService vendorService,
            MenuHelper menuHelper,
            MigrationLogService logService,
            MigrationMapService mapService,
            MigrationRedirectService redirectService,
            MigrationRunService runService,
            MigrationStagingService stagingService)
        {
            this._addressService = addressService;
            this._categoryService = categoryService;
            this._customerService = customerService;
            this._discountService = discountService;
            this._downloadService = downloadService;
            this._manufacturerService = manufacturerService;
            this._orderService = orderService;
            this._pictureService = pictureService;
            this._productAttributeService = productAttributeService;
            this._productService = productService;
            this._addressRepository = addressRepository;
            this._categoryRepository = categoryRepository;
            this._customerRepository = customerRepository;
            this._customerRoleMappingRepository = customerRoleMappingRepository;
            this._genericAttributeRepository = genericAttributeRepository;
            this._localizedPropertyRepository = localizedPropertyRepository;
            this._manufacturerRepository = manufacturerRepository;
            this._newsLetterSubscriptionRepository = newsLetterSubscriptionRepository;
            this._orderRepository = orderRepository;
            this._orderItemRepository = orderItemRepository;
            this._productRepository = productRepository;
            this._productAttributeMappingRepository = productAttributeMappingRepository;
            this._storeMappingRepository = storeMappingRepository;
            this._urlRecordRepository = urlRecordRepository;
            this._vendorRepository = vendorRepository;
            this._shipmentService = shipmentService;
            this._specificationAttributeService = specificationAttributeService;
            this._staticCacheManager = staticCacheManager;
            this._taxCategoryService = taxCategoryService;
            this._topicService = topicService;
            this._vendorService = vendorService;
            this._menuHelper = menuHelper;
            this._logService = logService;
            this._mapService = mapService;
            this._redirectService = redirectService;
            this._runService = runService;
            this._stagingService = stagingService;
        }
        #endregion

        #region Методы
        /// <summary>
        /// Логирует ход отмены.
        /// </summary>
        /// <param name="context">Контекст запуска.</param>
        /// <param name="level">Уровень логирования.</param>
        /// <param name="message">Сообщение.</param>
        /// <param name="details">Детали.</param>
        /// <param name="map">Строка карты, к которой относится сообщение.</param>
        protected Task LogAsync(MigrationContext context, MigrationLogLevel level, string message, string? details = null, MigrationMap? map = null)
            => _logService.LogAsync(context.Settings, context.Run.Id, MigrationStepType.Undo, level, message, details,
                map?.EntityType, map?.PrestashopId, map?.NopEntityId ?? 0);

        /// <summary>
        /// Сохраняет прогресс шага и передает в контекст флаги отмены и паузы.
        /// </summary>
        /// <param name="context">Контекст запуска.</param>
        protected async Task SaveProgressAsync(MigrationContext context)
        {
            // The step is written first, so its counters are persisted even if saving the run
            // fails afterwards.
            await _runService.UpdateStepAsync(context.Step);
            // The flags are re-read from storage and copied into the run before it is saved, so
            // UpdateRunAsync writes back the stored flags rather than the values held in memory
            // since the run was loaded.
            var (cancelRequested, pauseRequested) = await _runService.GetRequestsAsync(context.Run.Id);
            context.Run.CancelRequested = cancelRequested;
            context.Run.PauseRequested = pauseRequested;
            context.Run.HeartbeatUtc = DateTime.UtcNow;
            context.Run.CurrentStepTypeId = (int)MigrationStepType.Undo;
            // UndoTypesAsync compares against this value to decide when the next throttled save is
            // due.
            context.LastHeartbeatUtc = DateTime.UtcNow;
            await _runService.UpdateRunAsync(context.Run);
        }

        /// <summary>
        /// Проверяет запросы отмены и приостановки, выбрасывает исключение.
        /// </summary>
        /// <param name="context">Контекст запуска.</param>
        protected async Task CheckRequestsAsync(MigrationContext context)
        {
            // A cancelled token surfaces as OperationCanceledException, before any storage round
            // trip; the stored flags are checked only after that.
            context.CancellationToken.ThrowIfCancellationRequested();
            var (cancelRequested, pauseRequested) = await _runService.GetRequestsAsync(context.Run.Id);
            // Cancel is tested before pause, so when both flags are set the undo ends as
            // cancelled.
            if (cancelRequested)
                throw new MigrationCancelledException();

            if (pauseRequested)
                throw new MigrationPausedException();
        }

        /// <summary>
        /// Общий обход карт для типов сущностей.
        /// Обрабатывает созданные запуском объекты производным действием и фиксирует удаление карт.
        /// </summary>
        /// <param name="context">Контекст запуска.</param>
        /// <param name="undoRunId">Запуск импорта, который отменяется.</param>
        /// <param name="entityTypes">Типы сущностей.</param>
        /// <param name="undo">Действие для одной карты.</param>
        protected async Task UndoTypesAsync(MigrationContext context, int undoRunId,
            PrestashopEntityType[] entityTypes, Func<MigrationMap, Task<UndoAction>> undo)
        {
            // All passes share the same step object, so counters accumulate across every
            // UndoTypesAsync call made by UndoAsync.
            var step = context.Step;
            // Keyset paging: each batch starts after the highest id seen so far. Rows that stay in
            // storage (Keep, or a failed undo) are therefore not fetched again within this call,
            // although a later call starting from 0 can see them.
            var afterId = 0;

            while (true)
            {
                // Requests are polled once per batch; inside the batch only the cancellation token
                // is checked.
                await CheckRequestsAsync(context);
                var maps = await _mapService.GetForUndoAsync(undoRunId, context.StoreId, entityTypes, afterId,
                    PrestashopMigrationDefaults.LoadBatchDefault);
                // An empty batch is the only exit from the loop.
                if (!maps.Any())
                    break;

                // Collects the ids of rows to delete after the batch. Rows that return Keep or
                // that throw are left out, so their map rows survive this pass.
                var undone = new List<int>();
                foreach (var map in maps)
                {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // The delegate decides the outcome: Deleted counts as succeeded, Restored
                        // as updated, and Unlinked or any other value falls through to skipped.
                        // Each of those leads to removal of the map row.
                        switch (await undo(map))
                        {
                            case UndoAction.Keep:
                                // Inside a switch nested in foreach, continue moves to the next
                                // map, skipping undone.Add, the Processed increment and the
                                // heartbeat check. Keep therefore leaves no trace on the step.
                                continue;
                            case UndoAction.Deleted:
                                step.Succeeded++;
                                break;
                            case UndoAction.Restored:
                                step.Updated++;
                                break;
                            default:
                                step.Skipped++;
                                break;
                        }

                        undone.Add(map.Id);
                    }
                    catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        // A failed row is counted and logged with its entity names and ids, and it
                        // is not added to undone, so its map row stays for now.
                        step.Failed++;
                        await LogAsync(context, MigrationLogLevel.Error,
                            $"{map.NopEntityName} Nop#{map.NopEntityId} ({map.EntityType} PS#{map.PrestashopId}): не удалось отменить: {exception.Message}",
                            exception.ToString(), map);
                    }

                    // Example: a batch with ids 5, 9 and 12, where 9 returns Keep and 12 throws.
                    // The result is undone = [5], Processed += 2, Succeeded += 1, Failed += 1, and
                    // afterId becomes 12.
                    step.Processed++;
                    // Saving is throttled by elapsed time since the last save, so large batches do
                    // not write the run after every row.
                    if (DateTime.UtcNow - context.LastHeartbeatUtc > PrestashopMigrationDefaults.HeartbeatInterval)
                        await SaveProgressAsync(context);
                }

                // Map rows are deleted once per batch, after all its entities have been handled.
                await _mapService.DeleteAsync(undone.ToArray());
                // Taking the last element as the next lower bound assumes the batch comes back
                // ordered by ascending id.
                afterId = maps[^1].Id;
                step.Message = $"Отмена: {string.Join(", ", entityTypes)}";
                // A save after every batch publishes the new counters and message, and refreshes
                // the cancel and pause flags.
                await SaveProgressAsync(context);
            }
        }

        /// <summary>
        /// Удаляет записи URL сущности.
        /// При полной отмене удаляет еще локализацию сущности и привязки к магазинам.
        /// </summary>
        /// <param name="entityName">Имя сущности Nop.</param>
        /// <param name="entityId">Идентификатор сущности Nop.</param>
        /// <param name="hardDelete">Признак жесткого удаления.</param>
        protected async Task DeleteTracesAsync(string entityName, int entityId, bool hardDelete)
        {
            // URL records are removed in both modes; localized properties and store mappings are
            // removed only in hard mode.
            await _urlRecordRepository.DeleteAsync(urlRecord =>
                urlRecord.EntityName == entityName && urlRecord.EntityId == entityId);
            if (!hardDelete)
                return;

            // Localized properties are matched by LocaleKeyGroup against the same entity name used
            // for URL records and store mappings.
            await _localizedPropertyRepository.DeleteAsync(property =>
                property.LocaleKeyGroup == entityName && property.EntityId == entityId);
            await _storeMappingRepository.DeleteAsync(storeMapping =>
                storeMapping.EntityName == entityName && storeMapping.EntityId == entityId);
        }

        /// <summary>
        /// Проверяет, создана ли сущность плагином.
        /// </summary>
        /// <param name="storeId">Магазин.</param>
        /// <param name="entityType">Тип сущности PrestaShop.</param>
        /// <param name="nopEntityId">Идентификатор сущности Nop.</param>
        protected async Task<bool> IsCreatedByPluginAsync(int storeId, PrestashopEntityType entityType, int nopEntityId)
        {
            // An id of zero means there is no parent, so the answer is false without a lookup.
            if (nopEntityId == 0)
                return false;

            // A missing map row also yields false. This lookup only works while the parent's map
            // row still exists, which is why UndoAsync undoes dependants before their parents.
            var map = await _mapService.GetByNopIdAsync(storeId, entityType, nopEntityId);
            return map?.CreatedByPlugin ?? false;
        }
        #endregion

        #region Отмена по типам сущностей
        /// <summary>
        /// Отменяет отгрузку через общий сервис Nop.
        /// </summary>
        /// <param name="map">Строка карты.</param>
        /// <param name="hardDelete">Признак жесткого удаления.</param>
        protected async Task<UndoAction> UndoShipmentAsync(MigrationMap map, bool hardDelete)
        {
            // In soft mode, or for shipments the import did not create, the shipment is kept and
            // only the map row is dropped.
            if (!hardDelete || !map.CreatedByPlugin)
                return UndoAction.Unlinked;

            var shipment = await _shipmentService.GetShipmentByIdAsync(map.NopEntityId);
            if (shipment is null)
                return UndoAction.Unlinked;

            // Shipment generic attributes are removed before the shipment itself, while its id is
            // still known.
            await _genericAttributeRepository.DeleteAsync(attribute =>
                attribute.KeyGroup == nameof(Shipment) && attribute.EntityId == shipment.Id);
            await _shipmentService.DeleteShipmentAsync(shipment);
            return UndoAction.Deleted;
        }

        /// <summary>
        /// Отменяет заказ через общий сервис Nop.
        /// При жесткой отмене удаляет еще атрибуты заказа и его отгрузок, сам заказ и его адреса.
        /// </summary>
        /// <param name="map">Строка карты.</param>
        /// <param name="hardDelete">Признак жесткого удаления.</param>
        protected async Task<UndoAction> UndoOrderAsync(MigrationMap map, bool hardDelete)
        {
            // Orders the import did not create are never loaded, so they fall through to Unlinked.
            var order = map.CreatedByPlugin ? await _orderService.GetOrderByIdAsync(map.NopEntityId) : null;
            if (order is null)
                return UndoAction.Unlinked;

            // The service delete is skipped for orders already marked deleted, for example ones
            // left by an earlier soft undo; hard mode then still removes them.
            if (!order.Deleted)
                await _orderService.DeleteOrderAsync(order);

            if (hardDelete)
            {
                // Address ids are gathered before the order row is removed. Zero and null are
                // dropped and duplicates merged. Example: billing 7, shipping 7, pickup null gives
                // [7].
                var addressIds = new[]
                {
                    order.BillingAddressId,
                    order.ShippingAddressId ?? 0,
                    order.PickupAddressId ?? 0
                }.Where(id => id > 0).Distinct().ToArray();
                await _genericAttributeRepository.DeleteAsync(attribute =>
                    attribute.KeyGroup == nameof(Order) && attribute.EntityId == order.Id);

                // Only the generic attributes of the order's shipments are removed here. Shipments
                // recorded in the map were handled by the earlier OrderCarrier pass.
                var shipmentIds = (await _shipmentService.GetShipmentsByOrderIdAsync(order.Id))
                    .Select(shipment => shipment.Id).ToArray();
                if (shipmentIds.Any())
                {
                    await _genericAttributeRepository.DeleteAsync(attribute =>
                        attribute.KeyGroup == nameof(Shipment) && shipmentIds.Contains(attribute.EntityId));
                }

                // The order row is removed before its addresses, so no order row is left pointing
                // at a deleted address.
                await _orderRepository.DeleteAsync(item => item.Id == order.Id);
                if (addressIds.Any())
                    await _addressRepository.DeleteAsync(address => addressIds.Contains(address.Id));
            }

            // Both modes report Deleted; in soft mode the row stays in storage after the service
            // delete.
            return UndoAction.Deleted;
        }

        /// <summary>
        /// Отменяет правило корзины через общий сервис Nop.
        /// </summary>
        /// <param name="map">Строка карты.</param>
        protected async Task<UndoAction> UndoDiscountAsync(MigrationMap map)
        {
            // No hard mode exists for cart rules: every discount the import created goes through
            // the same service delete.
            var discount = map.CreatedByPlugin ? await _discountService.GetDiscountByIdAsync(map.NopEntityId) : null;
            if (discount is null)
                return UndoAction.Unlinked;

            await _discountService.DeleteDiscountAsync(discount);
            return UndoAction.Deleted;
        }

        /// <summary>
        /// Отменяет тему через общий сервис Nop.
        /// Удаляет еще записи URL темы, при жесткой отмене — локализацию и привязки к магазинам.
        /// </summary>
        /// <param name="map">Строка карты.</param>
        /// <param name="hardDelete">Признак жесткого удаления.</param>
        protected async Task<UndoAction> UndoTopicAsync(MigrationMap map, bool hardDelete)
        {
            // Topics the import did not create, or that no longer exist, are only unlinked.
            var topic = map.CreatedByPlugin ? await _topicService.GetTopicByIdAsync(map.NopEntityId) : null;
            if (topic is null)
                return UndoAction.Unlinked;

            await _topicService.DeleteTopicAsync(topic);
            // Traces are removed by the id kept on the loaded object, after the service delete.
            await DeleteTracesAsync(nameof(Topic), topic.Id, hardDelete);
            return UndoAction.Deleted;
        }

        /// <summary>
        /// Отменяет адрес через общий сервис Nop.
        /// Если адрес указан как адрес покупателя, ссылки покупателя сбрасываются перед удалением.
        /// </summary>
        /// <param name="map">Строка карты.</param>
        /// <param name="storeId">Магазин, общий на карту импорта.</param>
        /// <param name="hardDelete">Признак жесткого удаления.</param>
        protected async Task<UndoAction> UndoAddressAsync(MigrationMap map, int storeId, bool hardDelete)
        {
            // Addresses the import did not create are never touched.
            if (!map.CreatedByPlugin)
                return UndoAction.Unlinked;

            // In soft mode, an address whose owning customer was also created by the import stays
            // with that customer. A parent id of 0 makes the check false, so addresses with no
            // owner are deleted.
            if (await IsCreatedByPluginAsync(storeId, PrestashopEntityType.Customer, map.ParentNopEntityId)
                && !hardDelete)
                return UndoAction.Unlinked;

            var address = await _addressService.GetAddressByIdAsync(map.NopEntityId);
            if (address is null)
                return UndoAction.Unlinked;

            // The owner is loaded only when the map row names one.
            var customer = map.ParentNopEntityId > 0
                ? await _customerService.GetCustomerByIdAsync(map.ParentNopEntityId)
                : null;
            if (customer is not null)
            {
                // Default billing or shipping links are cleared only when they point at this
                // address. Example: billing 4 and shipping 6 with address 4 gives billing null and
                // shipping 6 unchanged.
                if (customer.BillingAddressId == address.Id || customer.ShippingAddressId == address.Id)
                {
                    customer.BillingAddressId = customer.BillingAddressId == address.Id
                        ? null
                        : customer.BillingAddressId;
                    customer.ShippingAddressId = customer.ShippingAddressId == address.Id
                        ? null
                        : customer.ShippingAddressId;
                    await _customerService.UpdateCustomerAsync(customer);
                }

                // The customer-address mapping is removed before the address itself is deleted.
                await _customerService.RemoveCustomerAddressAsync(customer, address);
            }

            await _addressService.DeleteAddressAsync(address);
            return UndoAction.Deleted;
        }

        /// <summary>
        /// Отменяет покупателя через общие сервисы Nop.
        /// Удаляет подписку на рассылку, созданную импортом, и атрибут ожидающего восстановления пароля.
        /// При жесткой отмене удаляет атрибуты и самого покупателя, если на него не ссылаются заказы.
        /// </summary>
        /// <param name="context">Контекст запуска, используется для предупреждения в журнал.</param>
        /// <param name="map">Строка карты.</param>
        /// <param name="hardDelete">Признак жесткого удаления.</param>
        protected async Task<UndoAction> UndoCustomerAsync(MigrationContext context, MigrationMap map, bool hardDelete)
        {
            // Only customers created by the import are loaded.
            var customer = map.CreatedByPlugin
                ? await _customerService.GetCustomerByIdAsync(map.NopEntityId)
                : null;
            // System accounts are never deleted, even when the map row claims the import created
            // them.
            if (customer is null || customer.IsSystemAccount)
                return UndoAction.Unlinked;

            var email = customer.Email;
            // The subscription filter uses the store of the map row, not the run's store passed to
            // other handlers.
            var storeId = map.StoreId;
            // The subscription is removed only when the customer has an email and the map row
            // records that the import subscribed them.
            var subscribed = !string.IsNullOrEmpty(email) && CustomerMigrator.ReadNewsletterFlag(map);
            if (subscribed)
            {
                await _newsLetterSubscriptionRepository.DeleteAsync(subscription =>
                    subscription.Email == email && subscription.StoreId == storeId);
            }

            // The pending password recovery attribute is removed in both modes.
            var pendingKey = PrestashopMigrationDefaults.PasswordRecoveryPendingAttribute;
            await _genericAttributeRepository.DeleteAsync(attribute =>
                attribute.KeyGroup == nameof(Customer)
                && attribute.EntityId == customer.Id
                && attribute.Key == pendingKey);

            // Order usage is checked before the service delete, and it decides whether hard mode
            // may remove the row.
            var hasOrders = await _orderRepository.Table.AnyAsync(order => order.CustomerId == customer.Id);
            // The service delete runs only for customers not yet marked deleted, so a repeated
            // undo does not delete them again.
            if (!customer.Deleted)
                await _customerService.DeleteCustomerAsync(customer);

            // With orders still pointing at the customer, hard mode stops after the warning, and
            // the customer row and its generic attributes remain.
            if (hardDelete && hasOrders)
            {
                await LogAsync(context, MigrationLogLevel.Warning,
                    $"Запущенная подписка на рассылку для {email} оставлена:" +
                    " запущенный импорт завершен, а во избежание следующего импорта той же подписки" +
                    " другую подписку на этот e-mail следует удалить отдельно.", null, map);
            }
            else if (hardDelete)
            {
                // In hard mode without orders, all generic attributes of the customer are removed
                // first, then the customer row itself.
                await _genericAttributeRepository.DeleteAsync(attribute =>
                    attribute.KeyGroup == nameof(Customer) && attribute.EntityId == customer.Id);
                await _customerRepository.DeleteAsync(item => item.Id == customer.Id);
            }

            return UndoAction.Deleted;
        }

        /// <summary>
        /// Отменяет группу покупателей через общие сервисы Nop.
        /// Группа не удаляется, если к ней привязаны не удаленные покупатели.
        /// </summary>
        /// <param name="context">Контекст запуска, используется для предупреждения в журнал.</param>
        /// <param name="map">Строка карты.</param>
        protected async Task<UndoAction> UndoCustomerRoleAsync(MigrationContext context, MigrationMap map)
        {
            // Only roles created by the import are loaded; system roles are excluded right after.
            var customerRole = map.CreatedByPlugin
                ? await _customerService.GetCustomerRoleByIdAsync(map.NopEntityId)
                : null;
            if (customerRole is null || customerRole.IsSystemRole)
                return UndoAction.Unlinked;

            var roleId = customerRole.Id;
            // The customer table is composed into the mapping query as a subquery, so the usage
            // check runs as one query rather than loading the customers.
            var customers = _customerRepository.Table;
            // A role counts as used only when it is mapped to a customer not marked deleted.
            // Customers soft-deleted by the earlier Customer pass therefore no longer keep their
            // role alive.
            var used = await _customerRoleMappingRepository.Table.AnyAsync(mapping =>
                mapping.CustomerRoleId == roleId
                && customers.Any(customer => customer.Id == mapping.CustomerId && !customer.Deleted));
            if (used)
            {
                await LogAsync(context, MigrationLogLevel.Warning,
                    $"Группа покупателей «{customerRole.Name}» не удалена: к ней привязаны другие покупатели.",
                    null, map);

                // A role that is still in use is kept and its map row dropped, so a later undo
                // will not look at it again.
                return UndoAction.Unlinked;
            }

            await _customerService.DeleteCustomerRoleAsync(customerRole);
            return UndoAction.Deleted;
        }

        /// <summary>
        /// Выбирает владельца изображения по карте.
        /// Карты изображений хранят префиксированные идентификаторы категорий, производителей и поставщиков.
        /// Все прочие изображения принадлежат товарам.
        /// </summary>
        /// <param name="map">Строка карты.</param>
        protected static PrestashopEntityType GetPictureOwnerType(MigrationMap map)
        {
            // The checks use ordinal prefix comparison on the PrestaShop id, and the first
            // matching prefix decides the owner.
            if (map.PrestashopId.StartsWith(PrestashopMigrationDefaults.CategoryImageIdPrefix, StringComparison.Ordinal))
                return PrestashopEntityType.Category;

            if (map.PrestashopId.StartsWith(PrestashopMigrationDefaults.ManufacturerImageIdPrefix, StringComparison.Ordinal))
                return PrestashopEntityType.Manufacturer;

            if (map.PrestashopId.StartsWith(PrestashopMigrationDefaults.SupplierImageIdPrefix, StringComparison.Ordinal))
                return PrestashopEntityType.Supplier;

            // Ids without a known prefix are treated as product images.
            return PrestashopEntityType.Product;
        }

        /// <summary>
        /// Отменяет изображение или образец через общие сервисы Nop.
        /// </summary>
        /// <param name="map">Строка карты.</param>
        /// <param name="storeId">Магазин, общий на карту импорта.</param>
        /// <param name="hardDelete">Признак жесткого удаления.</param>
        protected async Task<UndoAction> UndoMediaAsync(MigrationMap map, int storeId, bool hardDelete)
        {
            // Media the import did not create is never removed.
            if (!map.CreatedByPlugin)
                return UndoAction.Unlinked;

            // Sample downloads always belong to a product; pictures get their owner from the id
            // prefix.
            var ownerType = map.EntityType == PrestashopEntityType.SampleDownload
                ? PrestashopEntityType.Product
                : GetPictureOwnerType(map);
            // In soft mode, media whose owner the import also created stays with that owner, and
            // only the map row is dropped.
            if (!hardDelete && await IsCreatedByPluginAsync(storeId, ownerType, map.ParentNopEntityId))
                return UndoAction.Unlinked;

            // The Nop entity name on the map row separates downloads from pictures.
            if (map.NopEntityName == nameof(Download))
            {
                var download = await _downloadService.GetDownloadByIdAsync(map.NopEntityId);
                if (download is null)
                    return UndoAction.Unlinked;

                var product = map.ParentNopEntityId > 0
                    ? await _productService.GetProductByIdAsync(map.ParentNopEntityId)
                    : null;
                // The product's sample link is cleared only when it still points at this download,
                // so a sample set by other means is left alone.
                if (product is not null && product.SampleDownloadId == download.Id)
                {
                    product.HasSampleDownload = false;
                    product.SampleDownloadId = 0;
                    await _productService.UpdateProductAsync(product);
                }

                await _downloadService.DeleteDownloadAsync(download);
                return UndoAction.Deleted;
            }

            // Any row not named as a download is handled as a picture.
            var picture = await _pictureService.GetPictureByIdAsync(map.NopEntityId);
            if (picture is null)
                return UndoAction.Unlinked;

            await _pictureService.DeletePictureAsync(picture);
            return UndoAction.Deleted;
        }

        /// <summary>
        /// Отменяет оптовую скидку через общий сервис Nop.
        /// </summary>
        /// <param name="map">Строка карты.</param>
        /// <param name="storeId">Магазин, общий на карту импорта.</param>
        /// <param name="hardDelete">Признак жесткого удаления.</param>
        protected async Task<UndoAction> UndoTierPriceAsync(MigrationMap map, int storeId, bool hardDelete)
        {
            // Rows that are not tier prices, or were not created by the import, are only unlinked.
            if (!map.CreatedByPlugin || map.NopEntityName != nameof(TierPrice))
                return UndoAction.Unlinked;

            // In soft mode, tier prices of a product the import created stay with that product.
            if (!hardDelete && await IsCreatedByPluginAsync(storeId, PrestashopEntityType.Product, map.ParentNopEntityId))
                return UndoAction.Unlinked;

            var tierPrice = await _productService.GetTierPriceByIdAsync(map.NopEntityId);
            if (tierPrice is null)
                return UndoAction.Unlinked;

            await _productService.DeleteTierPriceAsync(tierPrice);
            return UndoAction.Deleted;
        }

        /// <summary>
        /// Отменяет товар через общий сервис Nop.
        /// При жесткой отмене удаляет еще сам товар, если на него не ссылаются строки заказов.
        /// </summary>
        /// <param name="context">Контекст запуска, используется для предупреждения в журнал.</param>
        /// <param name="map">Строка карты.</param>
        /// <param name="hardDelete">Признак жесткого удаления.</param>
        protected async Task<UndoAction> UndoProductAsync(MigrationContext context, MigrationMap map, bool hardDelete)
        {
            // Rows whose Nop entity name is not Product are not loaded.
            var product = map.CreatedByPlugin && map.NopEntityName == nameof(Product)
                ? await _productService.GetProductByIdAsync(map.NopEntityId)
                : null;
            if (product is null)
                return UndoAction.Unlinked;

            // Products already marked deleted skip the service delete, but their traces and the
            // hard-mode removal still run.
            if (!product.Deleted)
                await _productService.DeleteProductAsync(product);

            // URL records are removed even in soft mode; localized properties and store mappings
            // go only in hard mode.
            await DeleteTracesAsync(nameof(Product), product.Id, hardDelete);

            if (hardDelete)
            {
                // Order items are checked only in hard mode, since in soft mode the row stays
                // anyway.
                var hasOrderItems = await _orderItemRepository.Table.AnyAsync(item => item.ProductId == product.Id);
                if (hasOrderItems)
                {
                    await LogAsync(context, MigrationLogLevel.Warning,
                        $"Товар «{product.Name}» не удален: на него ссылаются заказы вне плагина.", null, map);
                    // The product was still soft-deleted by the service, so the result is Deleted
                    // even though its row is kept.
                    return UndoAction.Deleted;
                }

                await _productRepository.DeleteAsync(item => item.Id == product.Id);
            }

            return UndoAction.Deleted;
        }

        /// <summary>
        /// Отменяет категорию через общий сервис Nop.
        /// При жесткой отмене удаляет еще локализацию, привязки к магазинам и саму категорию.
        /// </summary>
        /// <param name="map">Строка карты.</param>
        /// <param name="hardDelete">Признак жесткого удаления.</param>
        protected async Task<UndoAction> UndoCategoryAsync(MigrationMap map, bool hardDelete)
        {
            // Rows whose Nop entity name is not Category are not loaded.
            var category = map.CreatedByPlugin && map.NopEntityName == nameof(Category)
                ? await _categoryService.GetCategoryByIdAsync(map.NopEntityId)
                : null;
            if (category is null)
                return UndoAction.Unlinked;

            // Categories already marked deleted skip the service delete; hard mode still removes
            // their row.
            if (!category.Deleted)
                await _categoryService.DeleteCategoryAsync(category);

            await DeleteTracesAsync(nameof(Category), category.Id, hardDelete);
            // The row is removed after its traces, whose lookup uses the id kept on the loaded
            // category.
            if (hardDelete)
                await _categoryRepository.DeleteAsync(item => item.Id == category.Id);

            return UndoAction.Deleted;
        }

        /// <summary>
        /// Отменяет производителя через общий сервис Nop.
        /// При жесткой отмене удаляет еще локализацию, привязки к магазинам и самого производителя.
        /// </summary>
        /// <param name="map">Строка карты.</param>
        /// <param name="hardDelete">Признак жесткого удаления.</param>
        protected async Task<UndoAction> UndoManufacturerAsync(MigrationMap map, bool hardDelete)
        {
            // Rows whose Nop entity name is not Manufacturer are not loaded.
            var manufacturer = map.CreatedByPlugin && map.NopEntityName == nameof(Manufacturer)
                ? await _manufacturerService.GetManufacturerByIdAsync(map.NopEntityId)
                : null;
            if (manufacturer is null)
                return UndoAction.Unlinked;

            // Manufacturers already marked deleted skip the service delete; hard mode still
            // removes their row.
            if (!manufacturer.Deleted)
                await _manufacturerService.DeleteManufacturerAsync(manufacturer);

            // Traces follow the same split as categories: URL records in both modes, the rest only
            // in hard mode.
            await DeleteTracesAsync(nameof(Manufacturer), manufacturer.Id, hardDelete);
            if (hardDelete)
                await _manufacturerRepository.DeleteAsync(item => item.Id == manufacturer.Id);

            return UndoAction.Deleted;
        }

        /// <summary>
        /// Отменяет поставщика через общий сервис Nop.
        /// При жесткой отмене удаляет еще локализацию, привязки к магазинам, самого поставщика и его адрес.
        /// </summary>
        /// <param name="map">Строка карты.</param>
        /// <param name="hardDelete">Признак жесткого удаления.</param>
        protected async Task<UndoAction> UndoVendorAsync(MigrationMap map, bool hardDelete)
        {
            // Rows whose Nop entity name is not Vendor are not loaded.
            var vendor = map.CreatedByPlugin && map.NopEntityName == nameof(Vendor)
                ? await _vendorService.GetVendorByIdAsync(map.NopEntityId)
                : null;
            if (vendor is null)
                return UndoAction.Unlinked;

            // Vendors already marked deleted skip the service delete; hard mode still removes
            // their row.
            if (!vendor.Deleted)
                await _vendorService.DeleteVendorAsync(vendor);

            await DeleteTracesAsync(nameof(Vendor), vendor.Id, hardDelete);
            if (hardDelete)
            {
                // The address id is read before the vendor row is removed, and it is used
                // afterwards to delete the address.
                var addressId = vendor.AddressId;

                await _vendorRepository.DeleteAsync(item => item.Id == vendor.Id);
                // An address id of 0 means the vendor has no address, so nothing more is deleted.
                if (addressId > 0)
                    await _addressRepository.DeleteAsync(address => address.Id == addressId);
            }

            return UndoAction.Deleted;
        }

        /// <summary>
        /// Отменяет значение или особенность через общий сервис Nop.
        /// </summary>
        /// <param name="map">Строка карты.</param>
        protected async Task<UndoAction> UndoSpecificationAsync(MigrationMap map)
        {
            // Specification rows the import did not create are never touched.
            if (!map.CreatedByPlugin)
                return UndoAction.Unlinked;

            // The Nop entity name tells whether the map row points at an option or at an
            // attribute.
            if (map.NopEntityName == nameof(SpecificationAttributeOption))
            {
                var option = await _specificationAttributeService.GetSpecificationAttributeOptionByIdAsync(map.NopEntityId);
                if (option is null)
                    return UndoAction.Unlinked;

                await _specificationAttributeService.DeleteSpecificationAttributeOptionAsync(option);
                return UndoAction.Deleted;
            }

            if (map.NopEntityName == nameof(SpecificationAttribute))
            {
                var attribute = await _specificationAttributeService.GetSpecificationAttributeByIdAsync(map.NopEntityId);
                if (attribute is null)
                    return UndoAction.Unlinked;

                await _specificationAttributeService.DeleteSpecificationAttributeAsync(attribute);
                return UndoAction.Deleted;
            }

            // Any other entity name on these rows is only unlinked.
            return UndoAction.Unlinked;
        }

        /// <summary>
        /// Отменяет атрибут товара через общий сервис Nop. Атрибут не удаляется,
        /// если его используют не удаленные товары.
        /// </summary>
        /// <param name="context">Контекст запуска, используется для предупреждения в журнал.</param>
        /// <param name="map">Строка карты.</param>
        protected async Task<UndoAction> UndoProductAttributeAsync(MigrationContext context, MigrationMap map)
        {
            // This handler serves two map types; rows of those types that point at anything other
            // than a product attribute are only unlinked.
            if (map.NopEntityName != nameof(ProductAttribute))
                return UndoAction.Unlinked;

            var productAttribute = map.CreatedByPlugin
                ? await _productAttributeService.GetProductAttributeByIdAsync(map.NopEntityId)
                : null;
            if (productAttribute is null)
                return UndoAction.Unlinked;

            var attributeId = productAttribute.Id;
            // As with customer roles, products are composed into the mapping query as a subquery,
            // so products soft-deleted by the earlier Product pass do not count as users.
            var products = _productRepository.Table;
            var used = await _productAttributeMappingRepository.Table.AnyAsync(mapping =>
                mapping.ProductAttributeId == attributeId
                && products.Any(product => product.Id == mapping.ProductId && !product.Deleted));
            if (used)
            {
                await LogAsync(context, MigrationLogLevel.Warning,
                    $"Атрибут товара «{productAttribute.Name}» не удален: он привязан к другим товарам.", null, map);
                // An attribute still in use is kept and only its map row is dropped.
                return UndoAction.Unlinked;
            }

            await _productAttributeService.DeleteProductAttributeAsync(productAttribute);
            return UndoAction.Deleted;
        }

        /// <summary>
        /// Отменяет меню через плагинный адаптер.
        /// </summary>
        /// <param name="map">Строка карты.</param>
        /// <param name="singleRun">Признак того, что отменяется единственный запуск.</param>
        protected async Task<UndoAction> UndoMenuAsync(MigrationMap map, bool singleRun)
        {
            // The helper's boolean result alone decides between Restored and Unlinked. It receives
            // the inverse of singleRun.
            return await _menuHelper.RestoreAsync(map, !singleRun) ? UndoAction.Restored : UndoAction.Unlinked;
        }

        /// <summary>
        /// Отменяет группу налога через общий сервис Nop. Группа не удаляется,
        /// если ее используют не удаленные товары.
        /// </summary>
        /// <param name="context">Контекст запуска, используется для предупреждения в журнал.</param>
        /// <param name="map">Строка карты.</param>
        protected async Task<UndoAction> UndoTaxCategoryAsync(MigrationContext context, MigrationMap map)
        {
            // Tax groups the import did not create are only unlinked.
            var taxCategory = map.CreatedByPlugin
                ? await _taxCategoryService.GetTaxCategoryByIdAsync(map.NopEntityId)
                : null;
            if (taxCategory is null)
                return UndoAction.Unlinked;

            var taxCategoryId = taxCategory.Id;
            // Only products not marked deleted keep a tax group alive; those soft-deleted by the
            // earlier Product pass do not.
            var used = await _productRepository.Table.AnyAsync(product =>
                product.TaxCategoryId == taxCategoryId && !product.Deleted);
            if (used)
            {
                await LogAsync(context, MigrationLogLevel.Warning,
                    $"Группа налогов «{taxCategory.Name}» не удалена: ее используют другие товары.", null, map);
                return UndoAction.Unlinked;
            }

            await _taxCategoryService.DeleteTaxCategoryAsync(taxCategory);
            return UndoAction.Deleted;
        }
        #endregion

        #region Отмена импорта
        /// <summary>
        /// Отменяет импорт: обходит карты запуска по типам сущностей в обратном порядке импорта.
        /// </summary>
        /// <param name="context">Контекст запуска.</param>
        /// <returns>Признак отмены без ошибок.</returns>
        public virtual async Task<bool> UndoAsync(MigrationContext context)
        {
            var run = context.Run;
            var storeId = run.StoreId;
            // Options come from the run's JSON. An undoRunId of 0 or less selects all runs of the
            // store.
            var (undoRunId, hardDelete) = MigrationUndoOptions.Read(run.OptionsJson);
            // Очистка магазина удаляет созданное всеми запусками безвозвратно.
            hardDelete |= run.Mode == MigrationRunMode.Clear;

            // An existing Undo step is reused, so a resumed undo keeps its earlier counters.
            var step = await _runService.GetOrCreateStepAsync(run.Id, MigrationStepType.Undo);
            context.Step = step;
            step.Status = MigrationStepStatus.Loading;
            // The start time and the expected count are set only once, so resuming does not reset
            // them.
            step.StartedOnUtc ??= DateTime.UtcNow;
            step.Expected ??= await _mapService.CountForUndoAsync(undoRunId, storeId);
            // A previous error is cleared as the step returns to the loading state.
            step.LastError = null;
            // The step is saved at once, which also picks up cancel or pause flags before any work
            // starts.
            await SaveProgressAsync(context);

            await LogAsync(context, MigrationLogLevel.Info, string.Concat(
                "Отмена ",
                undoRunId <= 0 ? "всех запусков" : $"запуска #{undoRunId}",
                ", режим: ",
                hardDelete ? "полное удаление" : "мягкое удаление",
                $", строк карты: {step.Expected}."));

            // Resumable imports are cancelled before any map row is read, and each cancelled run
            // id is logged.
            foreach (var importRunId in await _runService.CancelResumableImportsAsync(undoRunId, storeId))
            {
                await LogAsync(context, MigrationLogLevel.Info,
                    $"Незавершенный запуск импорта #{importRunId} отменен перед отменой.");
            }

            // Redirects are removed in bulk by run and store, and logged only when at least one
            // was removed.
            var deletedRedirects = await _redirectService.DeleteByRunAsync(undoRunId, storeId);
            if (deletedRedirects > 0)
                await LogAsync(context, MigrationLogLevel.Info, $"{deletedRedirects} перенаправлений удалено.");

            // A single undoRunId selects only that run. Otherwise every run of the store in Import
            // mode is selected, and its staging rows are deleted.
            var importRunIds = undoRunId > 0
                ? new[] { undoRunId }
                : (await _runService.SearchRunsAsync(storeId, 0, int.MaxValue))
                    .Where(importRun => importRun.Mode == MigrationRunMode.Import).Select(importRun => importRun.Id).ToArray();
            foreach (var importRunId in importRunIds)
                await _stagingService.DeleteByRunAsync(importRunId);

            // Redirect map rows are only unlinked, since the redirects were already removed in
            // bulk above.
            await UndoTypesAsync(context, undoRunId, new[] { PrestashopEntityType.Redirect },
                _ => Task.FromResult(UndoAction.Unlinked));
            // Shipments go before orders. Each pass runs to completion before the next begins, so
            // the order of calls here is the order of deletion.
            await UndoTypesAsync(context, undoRunId, new[] { PrestashopEntityType.OrderCarrier },
                map => UndoShipmentAsync(map, hardDelete));
            // These order and message map types are only unlinked; no Nop entity is deleted for
            // them.
            await UndoTypesAsync(context, undoRunId, new[]
                {
                    PrestashopEntityType.OrderDetail,
                    PrestashopEntityType.OrderHistory,
                    PrestashopEntityType.OrderPayment,
                    PrestashopEntityType.OrderSlip,
                    PrestashopEntityType.OrderCartRule,
                    PrestashopEntityType.CustomerThread,
                    PrestashopEntityType.CustomerMessage
                },
                _ => Task.FromResult(UndoAction.Unlinked));
            await UndoTypesAsync(context, undoRunId, new[] { PrestashopEntityType.Order },
                map => UndoOrderAsync(map, hardDelete));
            await UndoTypesAsync(context, undoRunId, new[] { PrestashopEntityType.CartRule }, UndoDiscountAsync);
            await UndoTypesAsync(context, undoRunId, new[] { PrestashopEntityType.CmsPage },
                map => UndoTopicAsync(map, hardDelete));
            // undoRunId > 0 is the single-run flag given to UndoMenuAsync.
            await UndoTypesAsync(context, undoRunId, new[] { PrestashopEntityType.NopMenu },
                map => UndoMenuAsync(map, undoRunId > 0));
            // Addresses must precede customers. Their soft-mode check looks up the owner's
            // customer map row, and the Customer pass deletes those rows.
            await UndoTypesAsync(context, undoRunId, new[] { PrestashopEntityType.Address },
                map => UndoAddressAsync(map, storeId, hardDelete));
            await UndoTypesAsync(context, undoRunId, new[] { PrestashopEntityType.Customer },
                map => UndoCustomerAsync(context, map, hardDelete));
            // Roles follow customers, so customers soft-deleted just before no longer count as
            // users of the role.
            await UndoTypesAsync(context, undoRunId, new[] { PrestashopEntityType.CustomerGroup },
                map => UndoCustomerRoleAsync(context, map));
            // Media and tier prices go before products, for the same reason as addresses: their
            // soft-mode check needs the product map rows to still exist.
            await UndoTypesAsync(context, undoRunId,
                new[] { PrestashopEntityType.ProductImage, PrestashopEntityType.SampleDownload },
                map => UndoMediaAsync(map, storeId, hardDelete));
            await UndoTypesAsync(context, undoRunId, new[] { PrestashopEntityType.TierPrice },
                map => UndoTierPriceAsync(map, storeId, hardDelete));
            // Rows of these types that point at a product attribute return Keep and stay for the
            // ProductOption pass below, which starts paging from 0 again. All other rows are only
            // unlinked.
            await UndoTypesAsync(context, undoRunId, new[]
                {
                    PrestashopEntityType.SpecificPrice,
                    PrestashopEntityType.StockAvailable,
                    PrestashopEntityType.Combination,
                    PrestashopEntityType.Tag,
                    PrestashopEntityType.Attachment,
                    PrestashopEntityType.CustomizationField
                },
                map => Task.FromResult(map.NopEntityName == nameof(ProductAttribute) ? UndoAction.Keep : UndoAction.Unlinked));
            await UndoTypesAsync(context, undoRunId, new[] { PrestashopEntityType.Product },
                map => UndoProductAsync(context, map, hardDelete));
            await UndoTypesAsync(context, undoRunId, new[] { PrestashopEntityType.Category },
                map => UndoCategoryAsync(map, hardDelete));
            await UndoTypesAsync(context, undoRunId, new[] { PrestashopEntityType.Manufacturer },
                map => UndoManufacturerAsync(map, hardDelete));
            await UndoTypesAsync(context, undoRunId, new[] { PrestashopEntityType.Supplier },
                map => UndoVendorAsync(map, hardDelete));
            // Feature values run before features, so options are deleted before the attributes
            // they belong to.
            await UndoTypesAsync(context, undoRunId, new[] { PrestashopEntityType.FeatureValue }, UndoSpecificationAsync);
            await UndoTypesAsync(context, undoRunId, new[] { PrestashopEntityType.Feature }, UndoSpecificationAsync);
            await UndoTypesAsync(context, undoRunId, new[] { PrestashopEntityType.ProductOptionValue },
                _ => Task.FromResult(UndoAction.Unlinked));
            // CustomizationField appears here a second time to pick up the product attribute rows
            // kept by the earlier pass.
            await UndoTypesAsync(context, undoRunId,
                new[] { PrestashopEntityType.ProductOption, PrestashopEntityType.CustomizationField },
                map => UndoProductAttributeAsync(context, map));
            // Tax groups come after products, so the usage check sees the products already
            // soft-deleted.
            await UndoTypesAsync(context, undoRunId, new[] { PrestashopEntityType.TaxRuleGroup },
                map => UndoTaxCategoryAsync(context, map));
            // A final sweep over every entity type unlinks whatever map rows the query still
            // returns for the run. That includes rows left by failed undos in earlier passes,
            // which are counted as skipped here.
            await UndoTypesAsync(context, undoRunId, Enum.GetValues<PrestashopEntityType>(),
                _ => Task.FromResult(UndoAction.Unlinked));

            // Caches are cleared only after all passes, once, rather than per entity.
            await _staticCacheManager.ClearAsync();
            _mapService.ClearCache();
            await _redirectService.ClearCacheAsync();

            // Any failure on the shared step, from any pass, marks the undo as completed with
            // errors.
            step.Status = step.Failed > 0 ? MigrationStepStatus.CompletedWithErrors : MigrationStepStatus.Completed;
            step.FinishedOnUtc = DateTime.UtcNow;
            step.Message = $"Удалено: {step.Succeeded}, восстановлено: {step.Updated}, отвязано: {step.Skipped}, ошибок: {step.Failed}.";
            await SaveProgressAsync(context);
            await LogAsync(context, step.Failed > 0 ? MigrationLogLevel.Warning : MigrationLogLevel.Info,
                "Отмена завершена. " + step.Message);

            // True only when no row failed in any pass; kept, skipped or restored rows do not
            // affect the result.
            return step.Failed == 0;
        }
        #endregion

        /// <summary>
        /// Результат отмены одной карты.
        /// </summary>
        protected enum UndoAction
        {
            /// <summary>
            /// Создаваемая запуском сущность удалена.
            /// </summary>
            Deleted,

            /// <summary>
            /// Изменение общей сущности откачено.
            /// </summary>
            Restored,

            /// <summary>
            /// Карта устарела, сущность отсутствует или удалена вручную.
            /// </summary>
            Unlinked,

            /// <summary>
            /// Карту нельзя безопасно отменить, обход не меняет шаг, карта сохраняется.
            /// </summary>
            Keep
        }
    }
}
