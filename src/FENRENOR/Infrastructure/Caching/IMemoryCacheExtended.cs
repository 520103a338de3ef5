/*
 * A memory cache with IMemoryCache-style members plus two get-or-set helpers: GetOrSetWithLock
 * builds from an ICacheEntry, and GetOrSet is async for reference types with an optional duration.
 */
using Microsoft.Extensions.Caching.Memory;

namespace FENRENOR.Infrastructure.Caching;

public interface IMemoryCacheExtended
{
    T GetOrSetWithLock<T>(string key, Func<ICacheEntry, T> getData);
    ICacheEntry CreateEntry(object key);
    void Remove(object key);
    bool TryGetValue<TItem>(object key, out TItem value);
    object Set(object key, object value);
    Task<T?> GetOrSet<T>(string key, Func<Task<T>> getWithoutCache, TimeSpan? cacheDuration = null) where T : class;
}
