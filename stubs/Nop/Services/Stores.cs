// Stand-in for nopCommerce (Nop.Services.Stores).
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores;

public interface IStoreService
{
    Task<IList<Store>> GetAllStoresAsync();
    Task<Store> GetStoreByIdAsync(int storeId);
}

public class StoreService : IStoreService
{
    private readonly IRepository<Store> _storeRepository;

    public StoreService(IRepository<Store> storeRepository)
    {
        _storeRepository = storeRepository;
    }

    public async Task<IList<Store>> GetAllStoresAsync() =>
        await _storeRepository.Table.Where(s => !s.Deleted).OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).ToListAsync();

    public Task<Store> GetStoreByIdAsync(int storeId) => _storeRepository.GetByIdAsync(storeId);
}
