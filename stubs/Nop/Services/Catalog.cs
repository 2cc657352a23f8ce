// Stand-in for nopCommerce (Nop.Services.Catalog).
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public interface IProductTemplateService
{
    Task<IList<ProductTemplate>> GetAllProductTemplatesAsync();
}

public class ProductTemplateService : IProductTemplateService
{
    private readonly IRepository<ProductTemplate> _productTemplateRepository;

    public ProductTemplateService(IRepository<ProductTemplate> productTemplateRepository)
    {
        _productTemplateRepository = productTemplateRepository;
    }

    public async Task<IList<ProductTemplate>> GetAllProductTemplatesAsync() =>
        await _productTemplateRepository.Table.OrderBy(t => t.DisplayOrder).ThenBy(t => t.Id).ToListAsync();
}
