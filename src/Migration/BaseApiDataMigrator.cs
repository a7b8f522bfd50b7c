/*
 * Keeps migration cases keyed by a timestamped name and applies them through a single transaction
 * that the caller supplies. On a database the subclass judges new, it runs the init script,
 * creates the migration table and records every registered case as applied without running any of
 * them. Otherwise it runs, in key order, each case whose timestamp is later than that of the
 * latest recorded key, and records each case after it runs. Subclasses supply the storage steps;
 * committing the transaction is left to the caller.
 */
using Dapper.Transaction;
using Jalvavik.Monitoring.Abstract;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;

namespace Jalvavik.Api.Data.Migration;

public abstract class BaseApiDataMigrator<TDataContextTransaction>(
    IMonitoringService monitoring) : IApiDataMigrator<TDataContextTransaction>
    where TDataContextTransaction : class
{
    protected readonly IMonitoringService _monitoring = monitoring;

    /// <summary>
    /// Keyed by the full migration key; AddCase rejects duplicates, so each key holds one case.
    /// </summary>
    private readonly IDictionary<string, IApiDataMigrationCase<TDataContextTransaction>> _migratorCases
    = new Dictionary<string, IApiDataMigrationCase<TDataContextTransaction>>();

    public bool TryGetCase(string key, [NotNullWhen(true)] out IApiDataMigrationCase<TDataContextTransaction>? migrationCase)
    {
        return _migratorCases.TryGetValue(key, out migrationCase);
    }

    /// <summary>
    /// The key must be 14 digits, an underscore, then letters, digits or underscores, and the
    /// digits must form a real date and time: 20240525132000_add_users passes, while
    /// 20241340000000_x fails on month 13.
    /// </summary>
    private static bool ValidateMigrationName(string migrationName)
    {
        var regex = new Regex(@"^\d{14}_[a-zA-Z0-9_]+$");
        if (!regex.IsMatch(migrationName))
        {
            return false;
        }

        // Validate date format
        if (!DateTime.TryParseExact(migrationName[..14], "yyyyMMddHHmmss",
                                    null, System.Globalization.DateTimeStyles.None,
                                    out _))
        {
            return false;
        }
        return true;
    }

    public void AddCase(IApiDataMigrationCase<TDataContextTransaction> migrationCase)
    {
        if (!ValidateMigrationName(migrationCase.Key))
        {
            throw new InvalidOperationException(
                $"Invalid format for migration case key {migrationCase.Key},\n Correct example [yyyymmddhhmmss]_[migration name] => 20240525132000_migration_name");
        }

        if (!_migratorCases.TryAdd(migrationCase.Key, migrationCase))
        {
            throw new InvalidOperationException(
                $"Migration case for key {migrationCase.Key} already registered");
        }
    }

    /// <summary>
    /// Removing a key that is not present does nothing.
    /// </summary>
    public void RemoveCase(string key)
    {
        _migratorCases.Remove(key);
    }

    /// <summary>
    /// Compares only the 14-digit timestamps, so a key with the same stamp as the reference is not
    /// newer. A key under 15 characters, such as an empty reference, gives false; for example,
    /// 20240601000000_a against 20240525132000_nothing_migration gives true.
    /// </summary>
    private static bool IsMigrationNewerThan(string migrationKey, string refMigrationKey)
    {
        if (migrationKey.Length < 15 || refMigrationKey.Length < 15)
        {
            return false;
        }
        var migrationDateStr = migrationKey[..14];
        var refMigrationDateStr = refMigrationKey[..14];

        var migrationKeyTime = DateTime.ParseExact(
                            migrationDateStr,
                            "yyyyMMddHHmmss",
                            null);
        var refMigrationKeyTime = DateTime.ParseExact(
                            refMigrationDateStr,
                            "yyyyMMddHHmmss",
                            null);

        return refMigrationKeyTime < migrationKeyTime;
    }

    public MigrationResult ApplyMigrations(TDataContextTransaction transaction)
    {
        // Stays NothingToDo when no case is newer than the last recorded one.
        var migrationResult = MigrationResult.NothingToDo;
        _monitoring.LogInformation("Starting database migration");

        if (IsFirstTimeSetup(transaction))
        {
            _monitoring.LogWarning("Executing first time init script");
            ApplyInitScript(transaction);

            CreateMigrationTable(transaction);

            _monitoring.LogInformation("Marking migrations as applied");
            // The order of the rows does not matter: the last applied case is read by its key.
            foreach (var migrationCase in _migratorCases.Values)
            {
                _monitoring.LogInformation("Marking migration {migrationCase} as applied", migrationCase.Key);
                MarkMigrationAsApplied(transaction, migrationCase.Key);
            }
            migrationResult = MigrationResult.FirstTimeScriptApplied;
        }
        else
        {
            // The last applied migration is the recorded key with the latest timestamp.
            var lastAppliedMigration = GetLastAppliedMigration(transaction);
            _monitoring.LogInformation("Applying migrations");
            // Cases run in timestamp order, whatever the order they were added in.
            foreach (var migrationCase in _migratorCases.Values.OrderBy(migrationCase => migrationCase.Key))
            {
                // A case stamped at or before the last recorded key is skipped, whether or not it
                // was ever recorded.
                if (IsMigrationNewerThan(migrationCase.Key, lastAppliedMigration))
                {
                    _monitoring.LogInformation("Applying migration {migrationCase}", migrationCase.Key);
                    migrationCase.ExecuteMigration(transaction);
                    _monitoring.LogInformation("Marking migration {migrationCase} as applied", migrationCase.Key);
                    MarkMigrationAsApplied(transaction, migrationCase.Key);
                    migrationResult = MigrationResult.AppliedMigrations;
                }
            }
        }
        _monitoring.LogInformation("Migration succesful");
        return migrationResult;
    }

    protected abstract void ApplyInitScript(TDataContextTransaction transaction);

    protected abstract void CreateMigrationTable(TDataContextTransaction transaction);

    /// <summary>
    /// Returning true sends ApplyMigrations down the init path instead of running any cases.
    /// </summary>
    protected abstract bool IsFirstTimeSetup(TDataContextTransaction transaction);

    /// <summary>
    /// The result is compared by timestamp against each case key.
    /// </summary>
    protected abstract string GetLastAppliedMigration(TDataContextTransaction transaction);

    protected abstract void MarkMigrationAsApplied(TDataContextTransaction transaction, string key);

    /// <summary>
    /// Row shape that subclasses read the migration table into; the MySQL subclass reads only
    /// MigrationName from it.
    /// </summary>
    protected class Migration
    {
        public int Id { get; set; }
        public string? MigrationName { get; set; }
        public DateTime ExpiryDate { get; set; }
        public DateTime AppliedAt { get; set; }
    }

}
