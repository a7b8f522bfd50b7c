/*
 * Names the database a driver serves; UnitOfWork uses it in trace events and UseDriver in its
 * error message.
 */
namespace Jalvavik.Api.Data.Provider;

public enum UnitOfWorkDriverType
{
    MySql,
    PostgreSql
}
