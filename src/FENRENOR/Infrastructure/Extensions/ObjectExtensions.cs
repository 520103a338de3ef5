/*
 * True when the value equals any of the given values; an empty list gives false.
 */
namespace FENRENOR.Infrastructure.Extensions;

public static class ObjectExtensions
{
    public static bool IsOneOf<T>(this T value, params T[] values) => values.Contains(value);
}
