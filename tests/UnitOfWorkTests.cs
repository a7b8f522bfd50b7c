/*
 * Checks the unit of work for the key main against RecordingDriver's list of calls. A write keeps
 * its transaction open until it is committed or rolled back, or commits at once with autoCommit. A
 * read begins a read-only transaction and rolls it back itself unless a write is already open. An
 * overdue transaction is counted in a metric but stays open, and option errors throw.
 */
using Jalvavik.Api.Data.Dependency;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics.Metrics;

namespace Jalvavik.Api.Data.Tests;

public class UnitOfWorkTests
{
    private readonly RecordingDriver _driver = new();

    private IUnitOfWork<TestTransaction> Resolve(int maxConnectionTimeSeconds = 60)
    {
        return _driver.Scope(maxConnectionTimeSeconds).GetRequiredKeyedService<IUnitOfWork<TestTransaction>>("main");
    }

    [Fact]
    public async Task WriteStaysOpenUntilCommitOrRollback()
    {
        var unitOfWork = Resolve();
        // Task.FromResult as the work hands back the transaction itself, so it can be compared
        // with the active one.
        var transaction = await unitOfWork.WriteAsync(Task.FromResult);
        Assert.Same(transaction, unitOfWork.GetActiveTransaction());
        Assert.Equal(["begin main write"], _driver.Calls);
        unitOfWork.CommitActiveTransaction();
        await unitOfWork.WriteAsync(Task.FromResult);
        unitOfWork.RollbackActiveTransaction();
        await unitOfWork.WriteAsync(Task.FromResult, autoCommit: true);

        Assert.False(unitOfWork.HasActiveTransaction);
        Assert.Equal(["begin main write", "commit main", "begin main write", "rollback main",
            "begin main write", "commit main"], _driver.Calls);
    }

    [Fact]
    public async Task ReadRollsBackItsOwnTransactionAndReusesAnOpenOne()
    {
        var unitOfWork = Resolve();
        // With no transaction open, the read begins a read-only one and then rolls it back.
        Assert.True((await unitOfWork.ReadAsync(Task.FromResult)).ReadOnly);
        var written = await unitOfWork.WriteAsync(Task.FromResult);

        // The open write is reused instead of a new read being begun, so no further call is
        // recorded.
        Assert.Same(written, await unitOfWork.ReadAsync(Task.FromResult));
        Assert.True(unitOfWork.HasActiveTransaction);
        Assert.Equal(["begin main read", "rollback main", "begin main write"], _driver.Calls);
    }

    [Fact]
    public async Task OverdueTransactionIsReportedNotAborted()
    {
        var reported = 0;
        // The monitoring service records counters on a System.Diagnostics.Metrics Meter, so a
        // MeterListener can see transaction_timeout_count.
        using var listener = new MeterListener();
        listener.InstrumentPublished = (instrument, meterListener) =>
        {
            if (instrument.Name == "transaction_timeout_count")
            {
                meterListener.EnableMeasurementEvents(instrument);
            }
        };
        listener.SetMeasurementEventCallback<long>((_, value, _, _) => Interlocked.Add(ref reported, (int)value));
        listener.Start();

        // Both units of work have a one-second limit; open is never closed, while the second one
        // commits at once, so only one count is expected.
        var open = Resolve(maxConnectionTimeSeconds: 1);
        await open.WriteAsync(Task.FromResult);
        await Resolve(maxConnectionTimeSeconds: 1).WriteAsync(Task.FromResult, autoCommit: true);
        // Polls up to 50 times at 100 ms for the first report, then waits 500 ms more so that a
        // second report would be caught.
        for (var i = 0; i < 50 && reported == 0; i++)
        {
            await Task.Delay(100);
        }
        await Task.Delay(500);

        Assert.Equal(1, reported);
        Assert.True(open.HasActiveTransaction);
    }

    [Fact]
    public void OptionErrors()
    {
        var options = new ApiUnitOfWorkOptions<TestTransaction>();
        options.UseDriver(_driver);
        Assert.Throws<InvalidOperationException>(() => options.UseDriver(_driver));
        // Passing no configuration delegate is refused at once, while a missing key or driver
        // fails only when the unit of work is resolved.
        Assert.Throws<InvalidOperationException>(() => new ServiceCollection().AddUnitOfWorkSupport<TestTransaction>(null));

        var noKey = new ServiceCollection().AddUnitOfWorkSupport<TestTransaction>(o => o.UseDriver(_driver));
        var noDriver = new ServiceCollection().AddUnitOfWorkSupport<TestTransaction>(o => o.Key = "main");
        Assert.Throws<InvalidOperationException>(
            () => noKey.BuildServiceProvider().GetRequiredService<IUnitOfWork<TestTransaction>>());
        Assert.Throws<InvalidOperationException>(
            () => noDriver.BuildServiceProvider().GetRequiredKeyedService<IUnitOfWork<TestTransaction>>("main"));
    }
}
