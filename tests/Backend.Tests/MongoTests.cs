/*
 * Runs the generic Mongo repository against an in-memory Mongo server shared by the class. Each
 * test instance gets its own randomly named database, so documents never cross between tests. Seed
 * adds five receipts on consecutive days with alternating stores and marks the last one deleted;
 * the count and filter tests then assert which of them the repository returns and in what order.
 */
using FENRENOR.Infrastructure.Mongo;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoServer;

namespace Backend.Tests;

public class Receipt : MongoEntity
{
    public string Store { get; set; } = "";
    public int Total { get; set; }
}

/// <summary>
/// Names each collection after the entity type, so receipts go to a collection called Receipt.
/// </summary>
public class MongoContext(IMongoDatabase database) : IMongoContext
{
    public IMongoCollection<T> Set<T>() => database.GetCollection<T>(typeof(T).Name);
}

public class MongoTests
{
    /// <summary>
    /// Static, so one server serves every test in the class.
    /// </summary>
    private static readonly InMemoryMongoServer Server = new();
    private readonly IMongoRepository<Receipt> _receipts =
        new MongoRepository<Receipt>(new MongoContext(new MongoClient(Server.ConnectionString).GetDatabase(Guid.NewGuid().ToString("N"))));

    private void Seed()
    {
        for (var day = 1; day <= 5; day++)
        {
            // Days 1, 3 and 5 are south and days 2 and 4 are north, with totals of 10 to 50; day 5
            // is marked deleted.
            _receipts.AddUpdate(new Receipt
            {
                Id = ObjectId.GenerateNewId(), Store = day % 2 == 0 ? "north" : "south", Total = day * 10,
                CreatedDateTime = new DateTime(2026, 3, day, 0, 0, 0, DateTimeKind.Utc), IsDeleted = day == 5
            });
        }
    }

    [Fact]
    public async Task AddUpdate_InsertsThenReplaces()
    {
        var receipt = new Receipt { Id = ObjectId.GenerateNewId(), Store = "north", Total = 10 };
        var other = new Receipt { Id = ObjectId.GenerateNewId(), Store = "south", Total = 20 };

        // AddUpdate returns false for an insert and true when it replaces a document with the same
        // Id.
        Assert.False(_receipts.AddUpdate(receipt));
        receipt.Total = 15;
        Assert.True(_receipts.AddUpdate(receipt));
        var inserted = await _receipts.AddUpdateAsync(other);
        other.Store = "east";
        var replaced = await _receipts.AddUpdateAsync(other);

        // The insert matched nothing and upserted the entity's own Id; the replace matched and
        // modified one document.
        Assert.Equal((0L, other.Id), (inserted.MatchedCount, inserted.UpsertedId.AsObjectId));
        Assert.Equal((1L, 1L), (replaced.MatchedCount, replaced.ModifiedCount));
        Assert.Equal(new[] { ("north", 15), ("east", 20) }, _receipts.All().ToList().Select(r => (r.Store, r.Total)));
    }

    [Fact]
    public async Task Count_CountsLiveDocumentsOrMatches()
    {
        Seed();

        // Without a predicate, the deleted day-5 receipt is left out, giving 4 of 5.
        Assert.Equal(4, _receipts.Count());
        Assert.Equal(4, await _receipts.CountAsync());
        // With a predicate, the deleted receipt is counted: south covers days 1, 3 and 5.
        Assert.Equal(3, _receipts.Count(r => r.Store == "south"));
        Assert.Equal(2, await _receipts.CountAsync(r => r.Total > 10 && r.Total <= 30));
    }

    [Fact]
    public void Filter_MatchesSortsAndPages()
    {
        Seed();

        Assert.Equal(new[] { 20, 40 }, _receipts.Filter(r => r.Store == "north").Select(r => r.Total).ToList());
        // Totals under 50 are 10 to 40. The result fits zero-based pages over newest-first order:
        // page 0 is 40, 30 and page 1 is 20, 10.
        Assert.Equal(new[] { 20, 10 }, _receipts.Filter(r => r.Total < 50, 1, 2).Select(r => r.Total).ToList());
        Assert.Equal(new[] { 30 }, _receipts.Filter(r => r.Store == "south", "", out var newest, 1, 1).Select(r => r.Total).ToList());
        Assert.Equal(new[] { 30 }, _receipts.Filter(r => r.Store == "south", "Total", out _, 1, 1).Select(r => r.Total).ToList());
        // Sorted by Total descending, 50, 40 | 30, 20 | 10, so page 1 of size 2 is 30, 20.
        Assert.Equal(new[] { 30, 20 }, _receipts.Filter(null, "Total", out var total, 1, 2, sortDescending: true).Select(r => r.Total).ToList());
        // The out counts are totals before paging and include the deleted receipt: 3 south and 5
        // in all.
        Assert.Equal((3, 5), (newest, total));
    }
}
