using FENRENOR.Infrastructure.Application;
using FENRENOR.Infrastructure.Caching;
using Microsoft.Extensions.DependencyInjection;

namespace Backend.Tests;

public class CachingTests
{
    private readonly IMemoryCacheExtended _cache = new ServiceCollection().AddInMemoryCache().BuildServiceProvider()
        .GetRequiredService<IMemoryCacheExtended>();

    [Fact]
    public void GetOrSetWithLock_ComputesOnceThenReadsTheCache()
    {
        var calls = 0;

        var first = _cache.GetOrSetWithLock("rates", _ => ++calls);
        var second = _cache.GetOrSetWithLock("rates", _ => ++calls);

        Assert.Equal(1, first);
        Assert.Equal(1, second);
        Assert.True(_cache.TryGetValue("rates", out int cached));
        Assert.Equal(1, cached);
    }

    [Fact]
    public async Task GetOrSet_ComputesOnceUntilItExpires()
    {
        var calls = 0;
        Func<Task<string>> load = () => Task.FromResult($"value {++calls}");

        Assert.Equal("value 1", await _cache.GetOrSet("long", load));
        Assert.Equal("value 1", await _cache.GetOrSet("long", load));
        Assert.Equal("value 2", await _cache.GetOrSet("short", load, TimeSpan.FromMilliseconds(50)));
        await Task.Delay(150);
        Assert.Equal("value 3", await _cache.GetOrSet("short", load, TimeSpan.FromMilliseconds(50)));
        Assert.Equal("value 1", await _cache.GetOrSet("long", load));
    }
}
