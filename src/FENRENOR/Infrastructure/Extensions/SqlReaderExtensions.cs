/*
 * Reads typed values from a data record by column name, turning a database null into the type's
 * default.
 */
using System.Data;

namespace FENRENOR.Infrastructure.Extensions;

public static class SqlReaderExtensions
{
    /// <summary>
    /// A DBNull column yields 0. Any other value goes through Convert, which throws if the value
    /// cannot be converted.
    /// </summary>
    public static long ToInt64(this IDataRecord sqlDataReader, string fieldName) =>
        sqlDataReader[fieldName] == DBNull.Value ? 0 : Convert.ToInt64(sqlDataReader[fieldName]);

    public static int ToInt32(this IDataRecord sqlDataReader, string fieldName) =>
        sqlDataReader[fieldName] == DBNull.Value ? 0 : Convert.ToInt32(sqlDataReader[fieldName]);

    public static decimal ToDecimal(this IDataRecord sqlDataReader, string fieldName) =>
        sqlDataReader[fieldName] == DBNull.Value ? 0 : Convert.ToDecimal(sqlDataReader[fieldName]);

    public static double ToDouble(this IDataRecord sqlDataReader, string fieldName) =>
        sqlDataReader[fieldName] == DBNull.Value ? 0 : Convert.ToDouble(sqlDataReader[fieldName]);

    /// <summary>
    /// The &amp;&amp; short-circuits, so a DBNull column yields false and is never passed to
    /// Convert.
    /// </summary>
    public static bool ToBoolean(this IDataRecord sqlDataReader, string fieldName) =>
        sqlDataReader[fieldName] != DBNull.Value && Convert.ToBoolean(sqlDataReader[fieldName]);
}
