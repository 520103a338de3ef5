/*
 * Tests the memory cache that AddInMemoryCache registers. Each test counts how often its loader
 * runs, to show that a value is computed once per key and again only after the entry expires.
 * GetOrSetWithLock takes a loader that sets the expiry on the cache entry, while GetOrSet takes an
 * async loader and an optional lifetime.
 */
using FENRENOR.Infrastructure.Application;
using FENRENOR.Infrastructure.Caching;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

namespace Backend.Tests;

public class CachingTests
{
    private readonly IMemoryCacheExtended _cache = new ServiceCollection().AddInMemoryCache().BuildServiceProvider()
        .GetRequiredService<IMemoryCacheExtended>();

    [Fact]
    public async Task GetOrSetWithLock_ComputesOnceUntilTheEntryExpires()
    {
        var calls = 0;
        // The loader gives each entry a 50 ms lifetime, so the 150 ms wait below outlasts it.
        Func<ICacheEntry, int> load = entry => { entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromMilliseconds(50); return ++calls; };

        var first = _cache.GetOrSetWithLock("rates", load);
        var second = _cache.GetOrSetWithLock("rates", load);
        Assert.True(_cache.TryGetValue("rates", out int cached));
        await Task.Delay(150);

        Assert.Equal((1, 1, 1), (first, second, cached));
        Assert.Equal(2, _cache.GetOrSetWithLock("rates", load));
        // A throwing loader leaves nothing cached under "fails", so the next call runs load again,
        // as its third call, which gives 3.
        Assert.Throws<InvalidOperationException>(() => _cache.GetOrSetWithLock<int>("fails", _ => throw new InvalidOperationException()));
        Assert.Equal(3, _cache.GetOrSetWithLock("fails", load));
    }

    [Fact]
    public async Task GetOrSet_ComputesOnceUntilItExpires()
    {
        var calls = 0;
        Func<Task<string>> load = () => Task.FromResult($"value {++calls}");

        Assert.Equal("value 1", await _cache.GetOrSet("long", load));
        Assert.Equal("value 1", await _cache.GetOrSet("long", load));
        // "short" is a new key, so load runs a second time even though "long" already holds value
        // 1.
        Assert.Equal("value 2", await _cache.GetOrSet("short", load, TimeSpan.FromMilliseconds(50)));
        await Task.Delay(150);
        Assert.Equal("value 3", await _cache.GetOrSet("short", load, TimeSpan.FromMilliseconds(50)));
        Assert.Equal("value 1", await _cache.GetOrSet("long", load));
    }
}
