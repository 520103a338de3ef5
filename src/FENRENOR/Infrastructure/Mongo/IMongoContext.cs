using MongoDB.Driver;

namespace FENRENOR.Infrastructure.Mongo;

/// <summary>
/// Hands the repository the collection that holds T.
/// </summary>
public interface IMongoContext
{
    IMongoCollection<T> Set<T>();
}
