// Stand-in for nopCommerce (Nop.Services.Common): generic attributes and addresses.
using System.ComponentModel;
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;

namespace Nop.Services.Common;

public interface IGenericAttributeService
{
    Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
    Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
}

public class GenericAttributeService : IGenericAttributeService
{
    private readonly IRepository<GenericAttribute> _genericAttributeRepository;

    public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository)
    {
        _genericAttributeRepository = genericAttributeRepository;
    }

    /// <summary>
    /// Each lookup here queries the repository directly, while nopCommerce serves an entity's
    /// generic attributes through its cache.
    /// </summary>
    private Task<GenericAttribute> FindAsync(BaseEntity entity, string key, int storeId)
    {
        var keyGroup = entity.GetType().Name;
        return _genericAttributeRepository.Table.FirstOrDefaultAsync(a =>
            a.EntityId == entity.Id && a.KeyGroup == keyGroup && a.Key == key && a.StoreId == storeId);
    }

    public async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
    {
        var attribute = await FindAsync(entity, key, storeId);
        if (attribute == null || string.IsNullOrEmpty(attribute.Value))
            return defaultValue;
        var type = Nullable.GetUnderlyingType(typeof(TPropType)) ?? typeof(TPropType);
        return (TPropType)TypeDescriptor.GetConverter(type).ConvertFromInvariantString(attribute.Value);
    }

    public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
    {
        var attribute = await FindAsync(entity, key, storeId);
        var text = value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString();
        if (string.IsNullOrWhiteSpace(text))
        {
            if (attribute != null)
                await _genericAttributeRepository.DeleteAsync(attribute);
            return;
        }
        if (attribute == null)
        {
            await _genericAttributeRepository.InsertAsync(new GenericAttribute
            {
                EntityId = entity.Id,
                KeyGroup = entity.GetType().Name,
                Key = key,
                Value = text,
                StoreId = storeId,
                CreatedOrUpdatedDateUTC = DateTime.UtcNow
            });
            return;
        }
        attribute.Value = text;
        attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
        await _genericAttributeRepository.UpdateAsync(attribute);
    }
}

public interface IAddressService
{
    Task<Address> GetAddressByIdAsync(int addressId);
    Task InsertAddressAsync(Address address);
    Task UpdateAddressAsync(Address address);
    Task DeleteAddressAsync(Address address);
}

public class AddressService : IAddressService
{
    private readonly IRepository<Address> _addressRepository;

    public AddressService(IRepository<Address> addressRepository)
    {
        _addressRepository = addressRepository;
    }

    public Task<Address> GetAddressByIdAsync(int addressId) => _addressRepository.GetByIdAsync(addressId);

    public Task InsertAddressAsync(Address address) => _addressRepository.InsertAsync(address);

    public Task UpdateAddressAsync(Address address) => _addressRepository.UpdateAsync(address);

    public Task DeleteAddressAsync(Address address) => _addressRepository.DeleteAsync(address);
}
