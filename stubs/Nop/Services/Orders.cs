// Stand-in for nopCommerce (Nop.Services.Orders): orders, their items and notes, custom order numbers.
using System.Globalization;
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace Nop.Services.Orders;

public interface IOrderService
{
    Task<Order> GetOrderByIdAsync(int orderId);
    Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber);
    Task InsertOrderAsync(Order order);
    Task UpdateOrderAsync(Order order);
    Task DeleteOrderAsync(Order order);
    Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
    Task InsertOrderItemAsync(OrderItem orderItem);
    Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);
    Task InsertOrderNoteAsync(OrderNote orderNote);
}

public class OrderService : IOrderService
{
    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<OrderItem> _orderItemRepository;
    private readonly IRepository<OrderNote> _orderNoteRepository;

    public OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository, IRepository<OrderNote> orderNoteRepository)
    {
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _orderNoteRepository = orderNoteRepository;
    }

    public Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);

    public async Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber)
    {
        if (string.IsNullOrEmpty(customOrderNumber))
            return null;
        return await _orderRepository.Table.Where(o => o.CustomOrderNumber == customOrderNumber).OrderBy(o => o.Id).FirstOrDefaultAsync();
    }

    public Task InsertOrderAsync(Order order) => _orderRepository.InsertAsync(order);

    public Task UpdateOrderAsync(Order order) => _orderRepository.UpdateAsync(order);

    /// <summary>Marks the order deleted; the row stays.</summary>
    public Task DeleteOrderAsync(Order order)
    {
        order.Deleted = true;
        return _orderRepository.UpdateAsync(order);
    }

    public async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
        await _orderItemRepository.Table.Where(i => i.OrderId == orderId).OrderBy(i => i.Id).ToListAsync();

    public Task InsertOrderItemAsync(OrderItem orderItem) => _orderItemRepository.InsertAsync(orderItem);

    public async Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId) =>
        await _orderNoteRepository.Table.Where(n => n.OrderId == orderId).OrderBy(n => n.CreatedOnUtc).ThenBy(n => n.Id).ToListAsync();

    public Task InsertOrderNoteAsync(OrderNote orderNote) => _orderNoteRepository.InsertAsync(orderNote);
}

public interface ICustomNumberFormatter
{
    string GenerateOrderCustomNumber(Order order);
}

/// <summary>
/// This stub always returns the order id, unlike nopCommerce, which fills in the custom order
/// number mask from the order settings.
/// </summary>
public class CustomNumberFormatter : ICustomNumberFormatter
{
    /// <summary>The custom number of an order is its id.</summary>
    public string GenerateOrderCustomNumber(Order order) => order.Id.ToString(CultureInfo.InvariantCulture);
}
