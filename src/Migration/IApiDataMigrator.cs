/*
 * Contract for adding, finding and removing migration cases by key, and for applying the pending
 * ones inside a transaction supplied by the caller.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalvavik.Api.Data.Migration;

public interface IApiDataMigrator<TDataContextTransaction>
    where TDataContextTransaction : class
{
    void AddCase(IApiDataMigrationCase<TDataContextTransaction> migrationCase);
    void RemoveCase(string key);

    bool TryGetCase(string key, [NotNullWhen(true)] out IApiDataMigrationCase<TDataContextTransaction>? migrationCase);

    MigrationResult ApplyMigrations(TDataContextTransaction transaction);
}
