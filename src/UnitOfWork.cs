/*
 * Holds at most one open transaction, started on first use through the configured driver and
 * reused until a commit or rollback clears it. ReadAsync rolls back a transaction it started
 * itself, while WriteAsync leaves the transaction open unless autoCommit is set, so that the
 * action filter or the caller can end it. Each start arms a one-shot timer that only logs if the
 * transaction is still open when the configured number of seconds has passed. Counters, durations
 * and trace events are recorded for each transaction, tagged with the transaction type's name.
 */
using Jalvavik.Monitoring.Abstract;

namespace Jalvavik.Api.Data;

using System;
using System.Threading.Tasks;

internal sealed class UnitOfWork<TDataContextTransaction> : IUnitOfWork<TDataContextTransaction>
    where TDataContextTransaction : class
{
    /// <summary>
    /// The type name used to tag metrics, e.g. IDbTransaction for a database transaction.
    /// </summary>
    private readonly string _contextName = typeof(TDataContextTransaction).Name;
    private TDataContextTransaction? _contextTransaction;
    private readonly Provider.IUnitOfWorkDriver<TDataContextTransaction> _dbDriver;
    private readonly IMonitoringService<UnitOfWork<TDataContextTransaction>> _monitoring;
    private readonly string _key;
    private readonly int _maxConnectionTimeSeconds;
    private DateTime _transactionStartTime;
    private System.Threading.Timer? _transactionTimer;

    public UnitOfWork(
        ApiUnitOfWorkOptions<TDataContextTransaction> options,
        IMonitoringService<UnitOfWork<TDataContextTransaction>> monitoring)
    {
        // Validation runs on each construction, so a missing key or driver surfaces the first time
        // a scope resolves the unit of work.
        options.Validate();
        _dbDriver = options.Driver;
        _monitoring = monitoring;
        _key = options.Key;
        _maxConnectionTimeSeconds = options.MaxConnectionTimeSeconds;
    }

    public bool HasActiveTransaction => _contextTransaction is not null;

    public void CommitActiveTransaction()
    {
        if(HasActiveTransaction)
        {
            CommitTransaction();
        }
    }

    public void RollbackActiveTransaction()
    {
        if(HasActiveTransaction)
        {
            RollbackTransaction();
        }
    }

    /// <summary>
    /// Starts a writable transaction when none is open.
    /// </summary>
    public TDataContextTransaction GetActiveTransaction()
    {
        return GetTransaction(readOnly: false);
    }

    public async Task<TResult> ReadAsync<TResult>(Func<TDataContextTransaction, Task<TResult>> operation)
    {
        ArgumentNullException.ThrowIfNull(operation, nameof(operation));
        // An open transaction is reused for the read even if it is writable, and it is left open.
        if (HasActiveTransaction)
        {
            return await operation(GetTransaction(readOnly: true));
        }
        else
        {
            // Only a transaction started here is rolled back after the operation.
            var transaction = GetTransaction(readOnly: true);
            var result = await operation(transaction);
            RollbackTransaction();
            return result;
        }
    }

    public async Task<TResult> WriteAsync<TResult>(Func<TDataContextTransaction, Task<TResult>> operation, bool autoCommit = false)
    {
        ArgumentNullException.ThrowIfNull(operation, nameof(operation));
        if(!autoCommit)
        {
            // readOnly only matters when a transaction starts, so an open transaction is reused as
            // it is.
            return await operation(GetTransaction(readOnly: false));
        }
        else
        {
            var transaction = GetTransaction(readOnly: false);
            var result = await operation(transaction);
            // Commits whatever transaction is open, including one started by an earlier call.
            CommitTransaction();
            return result;
        }
    }

    private TDataContextTransaction GetTransaction(bool readOnly)
    {
        if (_contextTransaction is null)
        {
            _monitoring.RecordCounter("begin_transaction_count", 1, "dbAction",
                ("context", _contextName));
            _transactionStartTime = DateTime.UtcNow;
            // The start time is taken before the driver call, so the recorded duration includes
            // the time it takes to begin the transaction.
            _contextTransaction = _dbDriver.BeginTransaction(_key, readOnly);

            // Setup timer to monitor transaction timeout
            _transactionTimer = new System.Threading.Timer(OnTransactionTimeout, null, 
                TimeSpan.FromSeconds(_maxConnectionTimeSeconds), 
                System.Threading.Timeout.InfiniteTimeSpan);
        }
        return _contextTransaction;
    }

    /// <summary>
    /// Runs on a timer thread; it only counts and logs the timeout and never ends the transaction.
    /// </summary>
    private void OnTransactionTimeout(object? state)
    {
        if (HasActiveTransaction)
        {
            var elapsed = DateTime.UtcNow - _transactionStartTime;
            _monitoring.RecordCounter("transaction_timeout_count", 1, "dbAction",
                ("context", _contextName));
            _monitoring.LogError($"Transaction exceeded maximum connection time of {_maxConnectionTimeSeconds} seconds (elapsed: {elapsed.TotalSeconds:F2}s).",
                ("context", _contextName),
                ("elapsedSeconds", elapsed.TotalSeconds.ToString()),
                ("maxSeconds", _maxConnectionTimeSeconds.ToString()));
        }
    }

    private void CommitTransaction()
    {
        // The timer is stopped first so that a transaction closed in time is not later reported as
        // a timeout.
        _transactionTimer?.Dispose();
        _transactionTimer = null;

        _monitoring.RecordCounter("commit_transaction_count", 1, "dbAction",
            ("context", _contextName));
        _monitoring.RecordCounter("close_transaction_count", 1, "dbAction",
            ("context", _contextName));
        _monitoring.RecordDuration("transaction_duration", DateTime.UtcNow - _transactionStartTime,
            ("context", _contextName));
        _monitoring.AddTraceEvent("Commiting transaction", ("driverType", _dbDriver.DriverType.ToString()));

        _dbDriver.CommitTransaction(_key);
        // Clearing the field makes HasActiveTransaction false and lets the next GetTransaction
        // start a new transaction.
        _contextTransaction = default;
    }

    private void RollbackTransaction()
    {
        _transactionTimer?.Dispose();
        _transactionTimer = null;

        _monitoring.RecordCounter("rollback_transaction_count", 1, "dbAction",
            ("context", _contextName));
        _monitoring.RecordCounter("close_transaction_count", 1, "dbAction",
            ("context", _contextName));
        _monitoring.RecordDuration("transaction_duration", DateTime.UtcNow - _transactionStartTime,
            ("context", _contextName));
        _monitoring.AddTraceEvent("Rolling back transaction", ("driverType", _dbDriver.DriverType.ToString()));

        _dbDriver.RollbackTransaction(_key);
        // As with commit, clearing the field lets the next call start a fresh transaction.
        _contextTransaction = default;
    }
}
