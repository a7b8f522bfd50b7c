/*
 * Reports which path ApplyMigrations took: first-time setup, at least one case run, or none.
 */
namespace Jalvavik.Api.Data.Migration;

public enum MigrationResult
{
    FirstTimeScriptApplied,
    AppliedMigrations,
    NothingToDo
}
