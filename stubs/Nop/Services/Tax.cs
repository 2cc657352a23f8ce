// Stand-in for nopCommerce (Nop.Services.Tax): tax categories.
using Nop.Core.Domain.Tax;
using Nop.Data;

namespace Nop.Services.Tax;

public interface ITaxCategoryService
{
    Task<IList<TaxCategory>> GetAllTaxCategoriesAsync();
    Task<TaxCategory> GetTaxCategoryByIdAsync(int taxCategoryId);
    Task InsertTaxCategoryAsync(TaxCategory taxCategory);
    Task UpdateTaxCategoryAsync(TaxCategory taxCategory);
    Task DeleteTaxCategoryAsync(TaxCategory taxCategory);
}

public class TaxCategoryService : ITaxCategoryService
{
    private readonly IRepository<TaxCategory> _taxCategoryRepository;

    public TaxCategoryService(IRepository<TaxCategory> taxCategoryRepository)
    {
        _taxCategoryRepository = taxCategoryRepository;
    }

    public async Task<IList<TaxCategory>> GetAllTaxCategoriesAsync() =>
        await _taxCategoryRepository.Table.OrderBy(t => t.DisplayOrder).ThenBy(t => t.Id).ToListAsync();

    public Task<TaxCategory> GetTaxCategoryByIdAsync(int taxCategoryId) => _taxCategoryRepository.GetByIdAsync(taxCategoryId);

    public Task InsertTaxCategoryAsync(TaxCategory taxCategory) => _taxCategoryRepository.InsertAsync(taxCategory);

    public Task UpdateTaxCategoryAsync(TaxCategory taxCategory) => _taxCategoryRepository.UpdateAsync(taxCategory);

    public Task DeleteTaxCategoryAsync(TaxCategory taxCategory) => _taxCategoryRepository.DeleteAsync(taxCategory);
}
