// Stand-in for nopCommerce (Nop.Services.Discounts): discounts and their usage history.
using Nop.Core;
using Nop.Core.Domain.Discounts;
using Nop.Data;

namespace Nop.Services.Discounts;

public interface IDiscountService
{
    Task<Discount> GetDiscountByIdAsync(int discountId);
    Task InsertDiscountAsync(Discount discount);
    Task UpdateDiscountAsync(Discount discount);
    Task DeleteDiscountAsync(Discount discount);
    /// <summary>
    /// In nopCommerce this query can also filter by customer and leave out cancelled orders, while
    /// this stub filters only by discount and order.
    /// </summary>
    Task<IPagedList<DiscountUsageHistory>> GetAllDiscountUsageHistoryAsync(int? discountId = null, int? orderId = null, int pageIndex = 0, int pageSize = int.MaxValue);
    Task InsertDiscountUsageHistoryAsync(DiscountUsageHistory discountUsageHistory);
}

public class DiscountService : IDiscountService
{
    private readonly IRepository<Discount> _discountRepository;
    private readonly IRepository<DiscountUsageHistory> _discountUsageHistoryRepository;

    public DiscountService(IRepository<Discount> discountRepository, IRepository<DiscountUsageHistory> discountUsageHistoryRepository)
    {
        _discountRepository = discountRepository;
        _discountUsageHistoryRepository = discountUsageHistoryRepository;
    }

    public Task<Discount> GetDiscountByIdAsync(int discountId) => _discountRepository.GetByIdAsync(discountId);

    public Task InsertDiscountAsync(Discount discount) => _discountRepository.InsertAsync(discount);

    public Task UpdateDiscountAsync(Discount discount) => _discountRepository.UpdateAsync(discount);

    public Task DeleteDiscountAsync(Discount discount) => _discountRepository.DeleteAsync(discount);

    public Task<IPagedList<DiscountUsageHistory>> GetAllDiscountUsageHistoryAsync(int? discountId = null, int? orderId = null, int pageIndex = 0, int pageSize = int.MaxValue) =>
        _discountUsageHistoryRepository.Table
            .Where(h => (!discountId.HasValue || h.DiscountId == discountId.Value) && (!orderId.HasValue || h.OrderId == orderId.Value))
            .OrderByDescending(h => h.CreatedOnUtc).ThenByDescending(h => h.Id)
            .ToPagedListAsync(pageIndex, pageSize);

    public Task InsertDiscountUsageHistoryAsync(DiscountUsageHistory discountUsageHistory) => _discountUsageHistoryRepository.InsertAsync(discountUsageHistory);
}
