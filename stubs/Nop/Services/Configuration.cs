// Stand-in for nopCommerce (Nop.Services.Configuration): settings stored per store, one row a property.
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration;

public static class NopSettingsDefaults
{
    public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
}

public interface ISettingService
{
    Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
    Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
    Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
    Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
    Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
    Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
    Task DeleteSettingAsync<T>() where T : ISettings, new();
    Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
    Task ClearCacheAsync();
}

public class SettingService : ISettingService
{
    private readonly IRepository<Setting> _settingRepository;
    private readonly IStaticCacheManager _staticCacheManager;

    public SettingService(IRepository<Setting> settingRepository, IStaticCacheManager staticCacheManager)
    {
        _settingRepository = settingRepository;
        _staticCacheManager = staticCacheManager;
    }

    private static string Key(Type type, string propertyName) => (type.Name + "." + propertyName).ToLowerInvariant();

    private static string Key<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
    {
        var member = keySelector.Body is UnaryExpression unary ? unary.Operand : keySelector.Body;
        // This stub takes the member name after unwrapping a conversion and casts the body to a
        // MemberExpression, so a field is accepted and a selector that is not a member access
        // throws InvalidCastException; nopCommerce instead throws ArgumentException when the
        // selector does not name a property.
        return Key(typeof(T), ((MemberExpression)member).Member.Name);
    }

    private static IEnumerable<PropertyInfo> StoredProperties(Type type) =>
        type.GetProperties().Where(p => p.CanRead && p.CanWrite);

    private async Task<IList<Setting>> GetAllAsync()
    {
        return await _staticCacheManager.GetAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey,
            async () => (IList<Setting>)await _settingRepository.Table.ToListAsync());
    }

    private static string ToText(object value) => value switch
    {
        null => string.Empty,
        DateTime date => date.ToString("o", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    private static object FromText(string text, Type type)
    {
        var underlying = Nullable.GetUnderlyingType(type);
        if (underlying != null)
            return string.IsNullOrEmpty(text) ? null : FromText(text, underlying);
        if (type == typeof(string))
            return text;
        if (type == typeof(DateTime))
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
    }

    public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
    {
        return (T)await LoadSettingAsync(typeof(T), storeId);
    }

    public async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
    {
        var all = await GetAllAsync();
        var settings = (ISettings)Activator.CreateInstance(type);
        foreach (var property in StoredProperties(type))
        {
            var key = Key(type, property.Name);
            var setting = all.FirstOrDefault(s => s.Name == key && s.StoreId == storeId)
                ?? (storeId > 0 ? all.FirstOrDefault(s => s.Name == key && s.StoreId == 0) : null);
            if (setting == null)
                continue;
            try
            {
                property.SetValue(settings, FromText(setting.Value, property.PropertyType));
            }
            catch (Exception exception) when (exception is FormatException or NotSupportedException or ArgumentException)
            {
                // a value that no longer fits the property keeps the default
            }
        }
        return settings;
    }

    private async Task SetAsync(string key, object value, int storeId)
    {
        var setting = await _settingRepository.Table.FirstOrDefaultAsync(s => s.Name == key && s.StoreId == storeId);
        if (setting == null)
            await _settingRepository.InsertAsync(new Setting { Name = key, Value = ToText(value), StoreId = storeId });
        else
        {
            setting.Value = ToText(value);
            await _settingRepository.UpdateAsync(setting);
        }
    }

    public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
    {
        foreach (var property in StoredProperties(typeof(T)))
            await SetAsync(Key(typeof(T), property.Name), property.GetValue(settings), storeId);
        await ClearCacheAsync();
    }

    public async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        await SetAsync(Key(keySelector), keySelector.Compile()(settings), storeId);
        if (clearCache)
            await ClearCacheAsync();
    }

    public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        if (overrideForStore || storeId == 0)
            await SaveSettingAsync(settings, keySelector, storeId, clearCache);
        else
            await DeleteSettingAsync(settings, keySelector, storeId);
    }

    public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
    {
        var key = Key(keySelector);
        return (await GetAllAsync()).Any(s => s.Name == key && s.StoreId == storeId);
    }

    public async Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        var keys = StoredProperties(typeof(T)).Select(p => Key(typeof(T), p.Name)).ToList();
        await _settingRepository.DeleteAsync(s => keys.Contains(s.Name));
        await ClearCacheAsync();
    }

    public async Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
    {
        var key = Key(keySelector);
        await _settingRepository.DeleteAsync(s => s.Name == key && s.StoreId == storeId);
        await ClearCacheAsync();
    }

    public Task ClearCacheAsync() => _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
}
