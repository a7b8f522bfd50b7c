/*
 * Implements the migrator's storage steps for MySQL with Dapper on an IDbTransaction, keeping
 * applied keys in a table whose name each subclass supplies. Every instance registers a no-op case
 * in its constructor, so a new database always records at least that key. ApplyInitScript is still
 * left to subclasses.
 */
using Dapper;
using Dapper.Transaction;
using Jalvavik.Monitoring.Abstract;
using System.Data;

namespace Jalvavik.Api.Data.Migration;

public abstract class BaseDapperMySqlDataMigrator : BaseApiDataMigrator<IDbTransaction>
{
    public abstract string MigrationTableName { get; }

    public BaseDapperMySqlDataMigrator(IMonitoringService monitoring) : base(monitoring)
    {
        AddCase(new MySqlNothingMigrationCase());
    }

    protected override void CreateMigrationTable(IDbTransaction transaction)
    {
        // The table is created only if it is absent, and AppliedAt is filled in by the database
        // when a row is inserted.
        var sql = @$"
CREATE TABLE IF NOT EXISTS {MigrationTableName} (
    Id              INT AUTO_INCREMENT PRIMARY KEY,
    MigrationName   VARCHAR(1024) NOT NULL,
    AppliedAt       DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
)";
        transaction.Execute(sql);
    }

    protected override string GetLastAppliedMigration(IDbTransaction transaction)
    {
        var sql = @$"
SELECT Id, MigrationName, AppliedAt
FROM {MigrationTableName}
ORDER BY MigrationName DESC
LIMIT 1";
        // For keys that passed AddCase, sorting by name is the same as sorting by timestamp,
        // because each key starts with a fixed 14-digit stamp. An empty table gives an empty
        // string.
        return transaction.QueryFirstOrDefault<Migration>(sql)?.MigrationName ?? string.Empty;
    }

    protected override bool IsFirstTimeSetup(IDbTransaction transaction)
    {
        var sql = @"
SELECT EXISTS (
    SELECT 1
    FROM information_schema.tables
    WHERE table_schema = DATABASE()
    AND table_name = @tableName
)";
        // It counts as first time when the table is absent from the current schema.
        return !transaction.ExecuteScalar<bool>(sql, new
        {
            tableName = MigrationTableName
        });
    }

    protected override void MarkMigrationAsApplied(IDbTransaction transaction, string key)
    {
        var sql = @$"
INSERT INTO
    {MigrationTableName}(MigrationName)
VALUES(@key)";
        transaction.Execute(sql, new
        {
            key
        });
    }
}
