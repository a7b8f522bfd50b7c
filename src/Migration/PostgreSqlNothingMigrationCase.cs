/*
 * A no-op case with the same key as the MySQL one, so a migrator holding both would reject the
 * second in AddCase.
 */
using System.Data;

namespace Jalvavik.Api.Data.Migration;

internal class PostgreSqlNothingMigrationCase : IApiDataMigrationCase<IDbTransaction>
{
    public string Key => "20240525132000_nothing_migration";
    public void ExecuteMigration(IDbTransaction transaction)
    {
    }
}
