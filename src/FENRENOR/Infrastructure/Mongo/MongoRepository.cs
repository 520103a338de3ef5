using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using FENRENOR.Infrastructure.Extensions;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace FENRENOR.Infrastructure.Mongo;

public class MongoRepository<T> : IMongoRepository<T> where T : MongoEntity
{
    private IMongoCollection<T>? _entities;

    public IMongoContext _context { get; }

    public MongoRepository(IMongoContext context)
    {
        _context = context;
    }

    /// <summary>
    /// The collection is resolved on first use, then cached for this repository instance.
    /// </summary>
    public IMongoCollection<T> Table => _entities ?? (_entities = _context.Set<T>());

    public virtual IQueryable<T> All()
    {
        return Table.AsQueryable();
    }

    /// <summary>
    /// Unlike All and the predicate overloads, these two counts exclude documents marked IsDeleted.
    /// </summary>
    public int Count()
    {
        return Table.AsQueryable().Count(a => a.IsDeleted == false);
    }

    public Task<int> CountAsync()
    {
        return Table.AsQueryable().CountAsync(a => !a.IsDeleted);
    }

    public int Count(Expression<Func<T, bool>> predicate)
    {
        return Table.AsQueryable().Count(predicate);
    }

    public Task<int> CountAsync(Expression<Func<T, bool>> predicate)
    {
        return Table.AsQueryable().CountAsync(predicate);
    }

    public IQueryable<T> Filter(Expression<Func<T, bool>> predicate)
    {
        return Table.AsQueryable().Where(predicate);
    }

    /// <summary>
    /// index is a zero-based page number, so index 2 with size 20 skips 40. Results are always
    /// newest first by CreatedDateTime, and a null predicate pages over every document.
    /// </summary>
    public IQueryable<T> Filter(Expression<Func<T, bool>> predicate, int index, int size)
    {
        var skips = index * size;
        var query = predicate != null ? Table.AsQueryable().Where(predicate) : Table.AsQueryable();
        query = query.Sort("CreatedDateTime", true);
        query = skips == 0 ? query.Take(size) : query.Skip(skips).Take(size);
        return query;
    }

    /// <summary>
    /// Filters, sorts and pages the documents. Without a sort field, sorts by creation time, newest first.
    /// </summary>
    /// <param name="sortDescending">Default sort ascending</param>
    public IQueryable<T> Filter(
        Expression<Func<T, bool>>? predicate
        , string sort
        , out int totalCount
        , int index = 0
        , int size = 50
        , bool sortDescending = false)
    {
        if (string.IsNullOrEmpty(sort))
        {
            sort = "CreatedDateTime";
            sortDescending = true;
        }

        var skips = index * size;
        var query = predicate != null
            ? Table.AsQueryable().Where(predicate)
            : Table.AsQueryable();
        // Counted before sorting and paging, so totalCount covers all matches, not just the
        // returned page.
        totalCount = query.Count();
        query = query.Sort(sort, sortDescending);
        query = skips == 0 ? query.Take(size): query.Skip(skips).Take(size);

        return query;
    }


    /// <summary>
    /// If matching document was not found, this operation will insert instead.
    /// </summary>
    /// <param name="entity"></param>
    /// <returns>If matching document is found returns true, else returns false</returns>
    public bool AddUpdate(T entity)
    {
        // Upsert keyed on Id. Returns false when no document matched and a new one was inserted.
        return Table.ReplaceOne(Builders<T>.Filter.Eq(s => s.Id, entity.Id),
                                    entity,
                                    new ReplaceOptions { IsUpsert = true }).MatchedCount > 0;
    }

    /// <summary>
    /// If matching document was not found, this operation will insert instead.
    /// </summary>
    /// <param name="entity"></param>
    /// <returns>The result of the replace operation</returns>
    public async Task<ReplaceOneResult> AddUpdateAsync(T entity)
    {
        return await Table.ReplaceOneAsync(Builders<T>.Filter.Eq(s => s.Id, entity.Id),
                                    entity,
                                    new ReplaceOptions { IsUpsert = true });
    }
}
