/*
 * Contract for one shared transaction per unit of work: reads and writes run on it, and it is
 * ended explicitly or by autoCommit.
 */
using System;
using System.Threading.Tasks;

namespace Jalvavik.Api.Data;

public interface IUnitOfWork<TDataContextTransaction>
    where TDataContextTransaction : class
{
    TDataContextTransaction GetActiveTransaction();
    bool HasActiveTransaction { get; }
    void CommitActiveTransaction();
    void RollbackActiveTransaction();
    Task<TResult> ReadAsync<TResult>(Func<TDataContextTransaction, Task<TResult>> operation);
    /// <summary>
    /// With autoCommit false, the transaction stays open for a later commit or rollback.
    /// </summary>
    Task<TResult> WriteAsync<TResult>(Func<TDataContextTransaction, Task<TResult>> operation, bool autoCommit = false);
}
