/*
 * One migration step: its timestamped key and the work it performs inside a transaction.
 */
namespace Jalvavik.Api.Data.Migration;

public interface IApiDataMigrationCase<TDataContextTransaction>
    where TDataContextTransaction : class
{
    string Key { get; }
    void ExecuteMigration(TDataContextTransaction transaction);
}
