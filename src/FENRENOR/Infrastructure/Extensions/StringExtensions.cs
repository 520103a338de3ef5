/*
 * Inserts a hyphen where a lowercase letter or digit meets a capital, then lowercases:
 * "Order2Item" becomes "order2-item".
 */
using System.Text.RegularExpressions;

namespace FENRENOR.Infrastructure.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// "NotFound" becomes "not-found".
    /// </summary>
    public static string CamelCaseToKebabCase(this string value) =>
        Regex.Replace(value, "([a-z0-9])([A-Z])", "$1-$2").ToLowerInvariant();
}
