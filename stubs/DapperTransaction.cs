// Stand-in for the Dapper.Transaction package (not served here): the three calls that src/ makes,
// handed on to Dapper on the transaction's connection, with the transaction.
using System.Data;

namespace Dapper.Transaction;

/// <summary>
/// Dapper's calls taken on an open transaction instead of on its connection.
/// </summary>
public static class DbTransactionExtensions
{
    public static int Execute(this IDbTransaction transaction, string sql, object? param = null)
    {
        return transaction.Connection!.Execute(sql, param, transaction);
    }

    public static T? ExecuteScalar<T>(this IDbTransaction transaction, string sql, object? param = null)
    {
        return transaction.Connection!.ExecuteScalar<T>(sql, param, transaction);
    }

    public static T? QueryFirstOrDefault<T>(this IDbTransaction transaction, string sql, object? param = null)
    {
        return transaction.Connection!.QueryFirstOrDefault<T>(sql, param, transaction);
    }
}
