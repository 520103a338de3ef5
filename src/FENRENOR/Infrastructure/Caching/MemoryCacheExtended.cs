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
        try
        {
            if (!_memoryCache.TryGetValue(key, out T value))
            {
                // The factory runs under the write lock, which blocks other lock users until it
                // returns; both locks are released even if it throws.
                _addRemoveLock.EnterWriteLock();
                try
                {
                    // The entry passed to getData lets the caller configure it, e.g. its expiry;
                    // disposing it commits the value with those options.
                    using var cacheEntry = _memoryCache.CreateEntry(key);
                    value = getData.Invoke(cacheEntry);
                    cacheEntry.Value = value;
                }
                finally
                {
                    _addRemoveLock.ExitWriteLock();
                }
            }

            return value;
        }
        finally
        {
            _addRemoveLock.ExitUpgradeableReadLock();
        }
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
    public async Task<T?> GetOrSet<T>(string key, Func<Task<T>> getWithoutCache, TimeSpan? cacheDuration = null) where T : class
    {
        if (_memoryCache.TryGetValue(key, out var cacheEntry))
        {
            return (T)cacheEntry;
        }

        var result = await getWithoutCache();
        var options = new MemoryCacheEntryOptions()
            .SetAbsoluteExpiration(cacheDuration ?? TimeSpan.FromHours(24));

        return _memoryCache.Set(key, result, options);
    }
}
