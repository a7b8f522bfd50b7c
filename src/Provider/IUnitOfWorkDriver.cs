/*
 * Opens, commits and rolls back a transaction for a key; UnitOfWork passes its configured key to
 * every call.
 */
namespace Jalvavik.Api.Data.Provider;

public interface IUnitOfWorkDriver<TDataContextTransaction>
    where TDataContextTransaction : class
{
    UnitOfWorkDriverType DriverType { get; }
    TDataContextTransaction BeginTransaction(string key, bool readOnly);
    void CommitTransaction(string key);
    void RollbackTransaction(string key);
}
