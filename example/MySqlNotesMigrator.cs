/*
 * Gives the MySQL notes database its migration table name and the script that creates the notes
 * table, which the base migrator applies on a first run.
 */
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;
using Jalvavik.Monitoring.Abstract;
using System.Data;

namespace Example;

/// <summary>
/// Brings the MariaDB/MySQL notes database up to date.
/// </summary>
public class MySqlNotesMigrator(IMonitoringService monitoring) : BaseDapperMySqlDataMigrator(monitoring)
{
    public override string MigrationTableName => "notes_migrations";

    protected override void ApplyInitScript(IDbTransaction transaction)
    {
        // AUTO_INCREMENT ids let NotesController's ORDER BY id return notes in the order they were
        // inserted.
        transaction.Execute("CREATE TABLE notes (id INT AUTO_INCREMENT PRIMARY KEY, text VARCHAR(1024) NOT NULL)");
    }
}
