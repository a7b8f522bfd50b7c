/*
 * Runs the MySQL and PostgreSQL Dapper migrators against live servers through one abstract body.
 * Each test instance opens a connection and a transaction, builds a migrator over a randomly named
 * table and calls ApplyMigrations on that transaction; disposal rolls back and drops the tables.
 * CountingCase records how often a case runs. The expected results are these: a first run records
 * only the cases it knows, later runs apply only keys newer than the last recorded one, and
 * AddCase checks keys without touching a database.
 */
using Dapper;
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;
using Jalvavik.Monitoring.Factory;
using MySqlConnector;
using Npgsql;
using System.Data;

namespace Jalvavik.Api.Data.Tests;

/// <summary>
/// Runs no SQL; Runs lets a test tell whether the migrator chose this case.
/// </summary>
public sealed class CountingCase(string key) : IApiDataMigrationCase<IDbTransaction>
{
    public string Key => key;
    public int Runs { get; private set; }

    public void ExecuteMigration(IDbTransaction transaction)
    {
        Runs++;
    }
}

/// <summary>
/// The init script creates a second table named after the migration table, so a test can see that
/// the script ran.
/// </summary>
public sealed class TestMySqlMigrator(string table)
    : BaseDapperMySqlDataMigrator(MonitoringServiceFactory.GetInstance<TestMySqlMigrator>())
{
    public override string MigrationTableName => table;

    protected override void ApplyInitScript(IDbTransaction transaction)
    {
        transaction.Execute($"CREATE TABLE {table}_init (id INT PRIMARY KEY)");
    }
}

public sealed class TestPostgreSqlMigrator(string table)
    : BaseDapperPostgreSqlDataMigrator(MonitoringServiceFactory.GetInstance<TestPostgreSqlMigrator>())
{
    public override string MigrationTableName => table;

    protected override void ApplyInitScript(IDbTransaction transaction)
    {
        transaction.Execute($"CREATE TABLE {table}_init (id INT PRIMARY KEY)");
    }
}

/// <summary>
/// One body for both servers: each test runs in a transaction on a real connection, with tables of
/// its own, dropped at the end (MariaDB commits DDL at once).
/// </summary>
public abstract class MigrationTests : IDisposable
{
    /// <summary>
    /// The case the migrator is expected to record on a first run, and so also a duplicate key for
    /// AddCase.
    /// </summary>
    internal const string BuiltInCase = "20240525132000_nothing_migration";
    /// <summary>
    /// A fresh name for each test instance keeps tests that share a database apart; the N format
    /// gives 32 hex digits with no dashes, which is valid inside an identifier.
    /// </summary>
    private readonly string _table = $"migrations_{Guid.NewGuid():N}";
    private readonly IDbConnection _connection;
    private readonly IDbTransaction _transaction;
    private readonly BaseApiDataMigrator<IDbTransaction> _migrator;

    protected MigrationTests(IDbConnection connection, Func<string, BaseApiDataMigrator<IDbTransaction>> createMigrator)
    {
        _connection = connection;
        _connection.Open();
        _transaction = _connection.BeginTransaction();
        _migrator = createMigrator(_table);
    }

    public void Dispose()
    {
        _transaction.Rollback();
        // Runs after the rollback and outside the transaction, so it removes tables that DDL
        // committed at once on MariaDB; IF EXISTS lets it pass where the rollback already removed
        // them.
        _connection.Execute($"DROP TABLE IF EXISTS {_table}, {_table}_init");
        _connection.Dispose();
    }

    private List<string> Recorded()
    {
        // Reads inside the same transaction so that rows the migrator wrote but did not commit are
        // visible.
        return _connection.Query<string>($"SELECT MigrationName FROM {_table} ORDER BY Id", transaction: _transaction).ToList();
    }

    [Fact]
    public void FirstRunAppliesInitScriptAndRecordsEveryCase()
    {
        Assert.Equal(MigrationResult.FirstTimeScriptApplied, _migrator.ApplyMigrations(_transaction));

        // A count of 0 rather than an error shows that the init script created its table and left
        // it empty.
        Assert.Equal(0, _transaction.ExecuteScalar<int>($"SELECT COUNT(*) FROM {_table}_init"));
        Assert.Equal([BuiltInCase], Recorded());
    }

    [Fact]
    public void LaterRunsApplyOnlyCasesNewerThanTheLastRecorded()
    {
        _migrator.ApplyMigrations(_transaction);
        var newer = new CountingCase("20250101120000_add_notes");
        var older = new CountingCase("20230101120000_old");
        _migrator.AddCase(newer);
        _migrator.AddCase(older);

        Assert.Equal(MigrationResult.AppliedMigrations, _migrator.ApplyMigrations(_transaction));
        // Nothing is newer than the last recorded key now, so the second apply has nothing to do.
        Assert.Equal(MigrationResult.NothingToDo, _migrator.ApplyMigrations(_transaction));
        Assert.Equal(1, newer.Runs);
        // The older key, 20230101..., sorts before the built-in 20240525... recorded on the first
        // run, so it never runs.
        Assert.Equal(0, older.Runs);
        Assert.Equal([BuiltInCase, newer.Key], Recorded());
    }

    [Fact]
    public void CasesAddedOutOfOrderAreNotAppliedAgain()
    {
        var newer = new CountingCase("20250101120000_add_notes");
        _migrator.AddCase(newer);
        _migrator.AddCase(new CountingCase("20230101120000_old"));
        // This is the first run, so the expectation is that both cases are recorded rather than
        // executed; newer therefore never runs.
        _migrator.ApplyMigrations(_transaction);

        Assert.Equal(MigrationResult.NothingToDo, _migrator.ApplyMigrations(_transaction));
        Assert.Equal(0, newer.Runs);
    }
}

/// <summary>
/// Connection strings come from UOW_MYSQL and UOW_POSTGRES where they are set, and otherwise from a
/// local default.
/// </summary>
public class MySqlMigrationTests() : MigrationTests(
    new MySqlConnection(Environment.GetEnvironmentVariable("UOW_MYSQL") ?? "Server=localhost;Database=uow;User ID=uow;Password=uow"),
    table => new TestMySqlMigrator(table));

public class PostgreSqlMigrationTests() : MigrationTests(
    new NpgsqlConnection(Environment.GetEnvironmentVariable("UOW_POSTGRES") ?? "Host=localhost;Database=uow;Username=uow;Password=uow"),
    table => new TestPostgreSqlMigrator(table));

public class MigrationCaseTests
{
    /// <summary>
    /// Nothing here touches a database, so a migrator with a fixed table name is enough.
    /// </summary>
    private readonly TestMySqlMigrator _migrator = new("migrations");

    [Fact]
    public void AddCaseRefusesMalformedUndatedAndDuplicateKeys()
    {
        // Expected refusals: a key with only a year instead of a full 14-digit timestamp, a
        // timestamp with month 13 and day 99, and a key equal to the built-in case.
        Assert.Throws<InvalidOperationException>(() => _migrator.AddCase(new CountingCase("2025_add_notes")));
        Assert.Throws<InvalidOperationException>(() => _migrator.AddCase(new CountingCase("20251399000000_add_notes")));
        Assert.Throws<InvalidOperationException>(() => _migrator.AddCase(new CountingCase(MigrationTests.BuiltInCase)));
    }

    [Fact]
    public void RemoveCaseAndTryGetCase()
    {
        var added = new CountingCase("20250101120000_add_notes");
        _migrator.AddCase(added);
        Assert.True(_migrator.TryGetCase(added.Key, out var found));
        Assert.Same(added, found);

        _migrator.RemoveCase(added.Key);
        Assert.False(_migrator.TryGetCase(added.Key, out _));
    }
}
