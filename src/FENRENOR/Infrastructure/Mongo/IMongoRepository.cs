/*
 * A repository over the Mongo collection of a MongoEntity type. It counts with or without a
 * predicate and filters as IQueryable, optionally paged or sorted with a total count. It saves an
 * entity by replacement, as AddUpdateAsync's ReplaceOneResult shows.
 */
using System.Linq.Expressions;
using MongoDB.Driver;

namespace FENRENOR.Infrastructure.Mongo;

public interface IMongoRepository<T> where T : MongoEntity
{
    IMongoContext _context { get; }
    IMongoCollection<T> Table { get; }
    IQueryable<T> All();
    int Count();
    Task<int> CountAsync();
    int Count(Expression<Func<T, bool>> predicate);
    Task<int> CountAsync(Expression<Func<T, bool>> predicate);
    IQueryable<T> Filter(Expression<Func<T, bool>> predicate);
    IQueryable<T> Filter(Expression<Func<T, bool>> predicate, int index, int size);
    IQueryable<T> Filter(Expression<Func<T, bool>>? predicate, string sort, out int totalCount, int index = 0, int size = 50, bool sortDescending = false);
    bool AddUpdate(T entity);
    Task<ReplaceOneResult> AddUpdateAsync(T entity);
}
