// Stand-in for nopCommerce (Nop.Core.Caching): an in-memory static cache.
namespace Nop.Core.Caching
{

public class CacheKey
{
    public CacheKey(string key)
    {
        Key = key;
    }

    public string Key { get; set; }

    /// <summary>Minutes to keep the entry.</summary>
    public int CacheTime { get; set; } = 60;
}

public interface IStaticCacheManager
{
    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
    Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
    Task<T> GetAsync<T>(CacheKey key, T defaultValue = default);
    Task SetAsync<T>(CacheKey key, T data);
    Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
    Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
    Task ClearAsync();
}

}

namespace Nop.Services.Caching
{
using System.Collections.Concurrent;
using Nop.Core.Caching;

/// <summary>Keys are formatted with their parameters; a key without placeholders gets them appended.</summary>
public class MemoryCacheManager : IStaticCacheManager
{
    private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc)> _entries = new();

    /// <summary>
    /// Keys with placeholders are filled by string.Format; other keys get the parameters appended,
    /// joined by dots. Entity parameters go in through their ToString. nopCommerce always uses
    /// string.Format and first turns entity parameters into their ids, which this stub does not.
    /// </summary>
    private static string Format(string key, object[] parameters)
    {
        if (parameters == null || parameters.Length == 0)
            return key;
        return key.Contains('{') ? string.Format(key, parameters) : key + "." + string.Join(".", parameters);
    }

    public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        return new CacheKey(Format(cacheKey.Key, cacheKeyParameters)) { CacheTime = cacheKey.CacheTime };
    }

    public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
    {
        if (_entries.TryGetValue(key.Key, out var entry) && entry.ExpiresUtc > DateTime.UtcNow)
            return (T)entry.Value;
        var value = await acquire();
        if (value != null && key.CacheTime > 0)
            await SetAsync(key, value);
        return value;
    }

    public Task<T> GetAsync<T>(CacheKey key, T defaultValue = default)
    {
        return Task.FromResult(_entries.TryGetValue(key.Key, out var entry) && entry.ExpiresUtc > DateTime.UtcNow
            ? (T)entry.Value
            : defaultValue);
    }

    public Task SetAsync<T>(CacheKey key, T data)
    {
        _entries[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime));
        return Task.CompletedTask;
    }

    public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        _entries.TryRemove(Format(cacheKey.Key, cacheKeyParameters), out _);
        return Task.CompletedTask;
    }

    public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
    {
        prefix = Format(prefix, prefixParameters);
        foreach (var key in _entries.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            _entries.TryRemove(key, out _);
        return Task.CompletedTask;
    }

    public Task ClearAsync()
    {
        _entries.Clear();
        return Task.CompletedTask;
    }
}
}
