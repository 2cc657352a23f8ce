// Stand-in for nopCommerce (Nop.Services.Shipping): shipments and warehouses.
using Nop.Core.Domain.Shipping;
using Nop.Data;

namespace Nop.Services.Shipping;

public interface IShipmentService
{
    Task<Shipment> GetShipmentByIdAsync(int shipmentId);
    /// <summary>
    /// nopCommerce can also narrow this list by shipped, ready-for-pickup and delivered state and
    /// by vendor, while this stub returns every shipment of the order in id order.
    /// </summary>
    Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId);
    Task InsertShipmentAsync(Shipment shipment);
    Task DeleteShipmentAsync(Shipment shipment);
    Task InsertShipmentItemAsync(ShipmentItem shipmentItem);
}

public class ShipmentService : IShipmentService
{
    private readonly IRepository<Shipment> _shipmentRepository;
    private readonly IRepository<ShipmentItem> _shipmentItemRepository;

    public ShipmentService(IRepository<Shipment> shipmentRepository, IRepository<ShipmentItem> shipmentItemRepository)
    {
        _shipmentRepository = shipmentRepository;
        _shipmentItemRepository = shipmentItemRepository;
    }

    public Task<Shipment> GetShipmentByIdAsync(int shipmentId) => _shipmentRepository.GetByIdAsync(shipmentId);

    public async Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId) =>
        await _shipmentRepository.Table.Where(s => s.OrderId == orderId).OrderBy(s => s.Id).ToListAsync();

    public Task InsertShipmentAsync(Shipment shipment) => _shipmentRepository.InsertAsync(shipment);

    public Task DeleteShipmentAsync(Shipment shipment) => _shipmentRepository.DeleteAsync(shipment);

    public Task InsertShipmentItemAsync(ShipmentItem shipmentItem) => _shipmentItemRepository.InsertAsync(shipmentItem);
}

public interface IWarehouseService
{
    Task<IList<Warehouse>> GetAllWarehousesAsync();
}

public class WarehouseService : IWarehouseService
{
    private readonly IRepository<Warehouse> _warehouseRepository;

    public WarehouseService(IRepository<Warehouse> warehouseRepository)
    {
        _warehouseRepository = warehouseRepository;
    }

    public async Task<IList<Warehouse>> GetAllWarehousesAsync() =>
        await _warehouseRepository.Table.OrderBy(w => w.Name).ToListAsync();
}
