/*
 * Extension methods for EF Core queries that page, sort by a property named at runtime, and
 * materialize a window of rows, optionally projected. Sort builds a typed key-selector expression
 * tree, so the ordering stays part of the query rather than running in memory. Paging is a plain
 * Skip/Take, so it should follow Sort for a stable page order. The CreateAsync overloads execute
 * the query asynchronously with ToListAsync.
 */
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;

namespace FENRENOR.Infrastructure.Extensions;

public static class QueryableExtensions
{
    /// <summary>
    /// Page numbers start at 1: page 1 skips 0 rows, and page 3 with pageSize 20 skips 40 and takes
    /// 20.
    /// </summary>
    public static IQueryable<T> Paged<T>(this IQueryable<T> source, int page, int pageSize) =>
        source.Skip((page - 1) * pageSize).Take(pageSize);

    /// <summary>
    /// Returns null when T has no public property with exactly this case-sensitive name. A true
    /// sortDirection means descending.
    /// </summary>
    public static IQueryable<T>? Sort<T>(this IQueryable<T> source, string sortBy, bool sortDirection)
    {
        var parameter = Expression.Parameter(typeof(T), "item");
        var property = typeof(T).GetProperty(sortBy);
        if(property is null) return default;
        // The switch matches on the full type name. Nullable types such as int? print as
        // System.Nullable`1[...], so they fall through to the object case along with enums and
        // every other type.
        switch (property.PropertyType.ToString().ToLower(CultureInfo.InvariantCulture))
        {
            case "system.datetime":
                // The key selector is typed to the property's own type, so OrderBy receives a
                // strongly typed expression rather than a boxed one.
                Expression<Func<T, DateTime>> sortExprDateTime = Expression.Lambda<Func<T, DateTime>>(Expression.Convert(Expression.Property(parameter, sortBy), typeof(DateTime)), parameter);
                return sortDirection
                    ? source.OrderByDescending(sortExprDateTime)
                    : source.OrderBy(sortExprDateTime);
            case "system.guid":
                Expression<Func<T, Guid>> sortExprGuid = Expression.Lambda<Func<T, Guid>>(Expression.Convert(Expression.Property(parameter, sortBy), typeof(Guid)), parameter);
                return sortDirection
                    ? source.OrderByDescending(sortExprGuid)
                    : source.OrderBy(sortExprGuid);
            case "system.int32":
                Expression<Func<T, int>> sortExprInt = Expression.Lambda<Func<T, int>>(Expression.Convert(Expression.Property(parameter, sortBy), typeof(int)), parameter);
                return sortDirection
                    ? source.OrderByDescending(sortExprInt)
                    : source.OrderBy(sortExprInt);
            case "system.string":
                Expression<Func<T, string>> sortExprString = Expression.Lambda<Func<T, string>>(Expression.Convert(Expression.Property(parameter, sortBy), typeof(string)), parameter);
                return sortDirection
                    ? source.OrderByDescending(sortExprString)
                    : source.OrderBy(sortExprString);
            default:
                // Any other property type is converted to object, so the ordering key is boxed.
                Expression<Func<T, object>> sortExprObject = Expression.Lambda<Func<T, object>>(Expression.Convert(Expression.Property(parameter, sortBy), typeof(object)), parameter);
                return sortDirection
                    ? source.OrderByDescending(sortExprObject)
                    : source.OrderBy(sortExprObject);
        }
    }

    /// <summary>
    /// The skip and take values are raw row counts rather than page numbers.
    /// </summary>
    public static async Task<List<T>> CreateAsync<T>(this IQueryable<T> source, int skip, int take)
        where T : new()
    {
        var items = await source.Skip(skip).Take(take).ToListAsync();
        return new List<T>(items);
    }

    public static async Task<List<TProjection>> CreateAsync<T, TProjection>(this IQueryable<T> source, Expression<Func<T, TProjection>> projection, int skip, int take)
    {
        // Paging runs before Select, so the projection applies only to the rows inside the window.
        var items = await source.Skip(skip).Take(take).Select(projection).ToListAsync();
        return new List<TProjection>(items);
    }
}
