using Microsoft.Extensions.Caching.Memory;

namespace FENRENOR.Infrastructure.Caching;

/// <summary>
/// Wraps IMemoryCache and adds lock-guarded and async get-or-set helpers.
/// </summary>
public class MemoryCacheExtended : IMemoryCacheExtended
{
    private readonly IMemoryCache _memoryCache;
    private readonly ReaderWriterLockSlim _addRemoveLock = new ReaderWriterLockSlim();

    public MemoryCacheExtended(
        IMemoryCache memoryCache)
    {
        _memoryCache = memoryCache;
    }

    public T GetOrSetWithLock<T>(string key, Func<ICacheEntry, T> getData)
    {
        // Only one thread can hold the upgradeable lock, so all GetOrSetWithLock callers are
        // serialized, including cache hits.
        _addRemoveLock.EnterUpgradeableReadLock();

        if (!_memoryCache.TryGetValue(key, out T value))
        {
            // The factory runs under the write lock, which blocks other lock users until it
            // returns; if it throws, the locks are never released.
            _addRemoveLock.EnterWriteLock();
            // The entry passed to getData lets the caller inspect or configure it, but the stored
            // value is written by the Set call below.
            var cacheEntry = _memoryCache.CreateEntry(key);
            value = getData.Invoke(cacheEntry);
            _memoryCache.Set(key, value);
            _addRemoveLock.ExitWriteLock();
        }

        _addRemoveLock.ExitUpgradeableReadLock();

        return value;
    }

    public ICacheEntry CreateEntry(object key)
    {
        return _memoryCache.CreateEntry(key);
    }

    public void Remove(object key)
    {
        _memoryCache.Remove(key);
    }

    public bool TryGetValue<TItem>(object key, out TItem value)
    {
        return _memoryCache.TryGetValue(key, out value);
    }

    public object Set(object key, object value)
    {
        return _memoryCache.Set(key, value);
    }

    /// <summary>
    /// No lock is taken here, so concurrent misses on the same key can each call getWithoutCache,
    /// and the last result written wins.
    /// </summary>
    public async Task<T?> GetOrSet<T>(string key, Func<Task<T>> getWithoutCache, TimeSpan? cacheDurationSeconds = null) where T : class
    {
        if (_memoryCache.TryGetValue(key, out var cacheEntry))
        {
            return (T)cacheEntry;
        }

        var result = await getWithoutCache();
        var options = new MemoryCacheEntryOptions()
            .SetAbsoluteExpiration(cacheDurationSeconds ?? TimeSpan.FromHours(24));

        return _memoryCache.Set(key, result, options);
    }
}
