using Jalvavik.Api.Data.Dependency;
using Jalvavik.Api.Data.Provider;
using Jalvavik.Monitoring.Abstract;
using Jalvavik.Monitoring.Factory;
using Microsoft.Extensions.DependencyInjection;

namespace Jalvavik.Api.Data.Tests;

public sealed record TestTransaction(bool ReadOnly);

/// <summary>
/// A driver that records each call, as "begin key read|write", "commit key" or "rollback key".
/// </summary>
public sealed class RecordingDriver : IUnitOfWorkDriver<TestTransaction>
{
    public List<string> Calls { get; } = [];
    public bool FailCommit { get; set; }
    public UnitOfWorkDriverType DriverType => UnitOfWorkDriverType.MySql;

    public TestTransaction BeginTransaction(string key, bool readOnly)
    {
        Calls.Add($"begin {key} {(readOnly ? "read" : "write")}");
        return new TestTransaction(readOnly);
    }

    public void CommitTransaction(string key)
    {
        Calls.Add($"commit {key}");
        if (FailCommit)
        {
            throw new InvalidOperationException("commit failed");
        }
    }

    public void RollbackTransaction(string key)
    {
        Calls.Add($"rollback {key}");
    }

    /// <summary>
    /// A request scope of an app that registers this driver's unit of work under the key "main".
    /// </summary>
    public IServiceProvider Scope(int maxConnectionTimeSeconds = 60)
    {
        return new ServiceCollection()
            .AddSingleton<IMonitoringService>(MonitoringServiceFactory.GetInstance<RecordingDriver>())
            .AddUnitOfWorkSupport<TestTransaction>(options =>
            {
                options.Key = "main";
                options.UseDriver(this);
                options.MaxConnectionTimeSeconds = maxConnectionTimeSeconds;
            })
            .BuildServiceProvider().CreateScope().ServiceProvider;
    }
}
