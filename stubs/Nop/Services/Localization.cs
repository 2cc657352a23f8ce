// Stand-in for nopCommerce (Nop.Services.Localization): locale string resources; a missing
// resource shows its key; languages; localized entity values.
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Localization;

public interface ILocalizationService
{
    Task<string> GetResourceAsync(string resourceKey);
    Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false);
    Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;
    Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
    Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
}

public class LocalizationService : ILocalizationService
{
    private readonly IRepository<LocaleStringResource> _resourceRepository;
    private readonly IRepository<Language> _languageRepository;

    public LocalizationService(IRepository<LocaleStringResource> resourceRepository, IRepository<Language> languageRepository)
    {
        _resourceRepository = resourceRepository;
        _languageRepository = languageRepository;
    }

    private async Task<int> DefaultLanguageIdAsync() =>
        (await _languageRepository.Table.OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).FirstOrDefaultAsync())?.Id ?? 0;

    public async Task<string> GetResourceAsync(string resourceKey)
    {
        // This stub looks the key up in the first language by display order and id, unlike
        // nopCommerce, which uses the working language of the current request.
        return await GetResourceAsync(resourceKey, await DefaultLanguageIdAsync());
    }

    public async Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false)
    {
        var key = (resourceKey ?? string.Empty).Trim().ToLowerInvariant();
        var resource = await _resourceRepository.Table
            .FirstOrDefaultAsync(r => r.LanguageId == languageId && r.ResourceName == key);
        if (resource != null)
            return resource.ResourceValue;
        if (!string.IsNullOrEmpty(defaultValue))
            return defaultValue;
        // logIfNotFound is ignored in this stub, unlike nopCommerce, which logs a warning for a
        // missing resource when it is set.
        return returnEmptyIfNotFound ? string.Empty : resourceKey;
    }

    public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct
    {
        var key = $"Enums.{typeof(TEnum)}.{enumValue}";
        var text = await GetResourceAsync(key, languageId ?? await DefaultLanguageIdAsync(), false, string.Empty, true);
        // Without a resource this stub returns the plain enum name, unlike nopCommerce, which
        // splits the name into words at capital letters.
        return string.IsNullOrEmpty(text) ? enumValue.ToString() : text;
    }

    public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
    {
        var languageIds = languageId.HasValue
            ? new List<int> { languageId.Value }
            : await _languageRepository.Table.Select(l => l.Id).ToListAsync();
        foreach (var id in languageIds)
        {
            foreach (var (name, value) in resources)
            {
                var key = name.ToLowerInvariant();
                var resource = await _resourceRepository.Table.FirstOrDefaultAsync(r => r.LanguageId == id && r.ResourceName == key);
                if (resource == null)
                    await _resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = id, ResourceName = key, ResourceValue = value });
                else if (resource.ResourceValue != value)
                {
                    resource.ResourceValue = value;
                    await _resourceRepository.UpdateAsync(resource);
                }
            }
        }
    }

    public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
    {
        var prefix = resourceNamePrefix.ToLowerInvariant();
        await _resourceRepository.DeleteAsync(r => r.ResourceName.StartsWith(prefix) && (!languageId.HasValue || r.LanguageId == languageId.Value));
    }
}

public interface ILanguageService
{
    Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
}

public class LanguageService : ILanguageService
{
    private readonly IRepository<Language> _languageRepository;
    private readonly IRepository<StoreMapping> _storeMappingRepository;

    public LanguageService(IRepository<Language> languageRepository, IRepository<StoreMapping> storeMappingRepository)
    {
        _languageRepository = languageRepository;
        _storeMappingRepository = storeMappingRepository;
    }

    /// <summary>Languages by display order; published only unless showHidden; for a store, those not limited to other stores.</summary>
    public async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0)
    {
        var mapped = _storeMappingRepository.Table.Where(m => m.EntityName == nameof(Language) && m.StoreId == storeId).Select(m => m.EntityId);
        return await _languageRepository.Table
            .Where(l => (showHidden || l.Published) && (storeId == 0 || !l.LimitedToStores || mapped.Contains(l.Id)))
            .OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).ToListAsync();
    }
}

public interface ILocalizedEntityService
{
    Task SaveLocalizedValueAsync<T>(T entity, Expression<Func<T, string>> keySelector, string localeValue, int languageId) where T : BaseEntity, ILocalizedEntity;
}

public class LocalizedEntityService : ILocalizedEntityService
{
    private readonly IRepository<LocalizedProperty> _localizedPropertyRepository;

    public LocalizedEntityService(IRepository<LocalizedProperty> localizedPropertyRepository)
    {
        _localizedPropertyRepository = localizedPropertyRepository;
    }

    /// <summary>Stores the value of the entity's property in the language; an empty value removes it.</summary>
    public async Task SaveLocalizedValueAsync<T>(T entity, Expression<Func<T, string>> keySelector, string localeValue, int languageId) where T : BaseEntity, ILocalizedEntity
    {
        var member = keySelector.Body is UnaryExpression unary ? unary.Operand : keySelector.Body;
        var localeKey = ((MemberExpression)member).Member.Name;
        var keyGroup = typeof(T).Name;
        var property = await _localizedPropertyRepository.Table.FirstOrDefaultAsync(p =>
            p.EntityId == entity.Id && p.LanguageId == languageId && p.LocaleKeyGroup == keyGroup && p.LocaleKey == localeKey);
        if (string.IsNullOrEmpty(localeValue))
        {
            if (property != null)
                await _localizedPropertyRepository.DeleteAsync(property);
            return;
        }
        if (property == null)
        {
            await _localizedPropertyRepository.InsertAsync(new LocalizedProperty
            {
                EntityId = entity.Id,
                LanguageId = languageId,
                LocaleKeyGroup = keyGroup,
                LocaleKey = localeKey,
                LocaleValue = localeValue
            });
            return;
        }
        property.LocaleValue = localeValue;
        await _localizedPropertyRepository.UpdateAsync(property);
    }
}
