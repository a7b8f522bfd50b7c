using Dapper.Transaction;
using Jalvavik.Api.Data.Provider;
using MySqlConnector;
using Npgsql;
using System.Data;
using System.Data.Common;

namespace Example;

/// <summary>
/// Opens a connection for each transaction and closes it when the transaction is committed or
/// rolled back. A unit of work gets its own driver, so one driver serves one request.
/// </summary>
public class DbTransactionDriver(UnitOfWorkDriverType driverType, string connectionString)
    : IUnitOfWorkDriver<IDbTransaction>
{
    private DbTransaction? _transaction;

    public UnitOfWorkDriverType DriverType => driverType;

    public IDbTransaction BeginTransaction(string key, bool readOnly)
    {
        if (driverType == UnitOfWorkDriverType.MySql)
        {
            var connection = new MySqlConnection(connectionString);
            connection.Open();
            _transaction = connection.BeginTransaction(IsolationLevel.Unspecified, readOnly);
        }
        else
        {
            var connection = new NpgsqlConnection(connectionString);
            connection.Open();
            _transaction = connection.BeginTransaction();
            if (readOnly)
            {
                _transaction.Execute("SET TRANSACTION READ ONLY");
            }
        }
        return _transaction;
    }

    public void CommitTransaction(string key)
    {
        Close(commit: true);
    }

    public void RollbackTransaction(string key)
    {
        Close(commit: false);
    }

    private void Close(bool commit)
    {
        using var connection = _transaction!.Connection;
        using var transaction = _transaction;
        _transaction = null;
        if (commit)
        {
            transaction.Commit();
        }
        else
        {
            transaction.Rollback();
        }
    }
}
