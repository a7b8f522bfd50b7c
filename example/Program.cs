/*
 * Registers a keyed unit of work for each database in the table, each with its own driver type and
 * the connection string named by its key. Before the app serves requests, it runs each database's
 * migrator inside a write of that unit of work in one service scope and logs the result.
 */
using Example;
using Jalvavik.Api.Data;
using Jalvavik.Api.Data.Dependency;
using Jalvavik.Api.Data.Migration;
using Jalvavik.Api.Data.Provider;
using Jalvavik.Monitoring.Abstract;
using Jalvavik.Monitoring.Factory;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Data;
using System.Threading.Tasks;

var builder = WebApplication.CreateBuilder(args);
var monitoring = MonitoringServiceFactory.GetInstance<Program>();
var databases = new (string Key, UnitOfWorkDriverType DriverType, IApiDataMigrator<IDbTransaction> Migrator)[]
{
    ("mysql", UnitOfWorkDriverType.MySql, new MySqlNotesMigrator(monitoring)),
    ("postgres", UnitOfWorkDriverType.PostgreSql, new PostgreSqlNotesMigrator(monitoring)),
};

builder.Services.AddControllers();
builder.Services.AddSingleton<IMonitoringService>(monitoring);
foreach (var (key, driverType, _) in databases)
{
    var connectionString = builder.Configuration.GetConnectionString(key)!;
    builder.Services.AddUnitOfWorkSupport<IDbTransaction>(options =>
    {
        options.Key = key;
        options.UseDriver(new DbTransactionDriver(driverType, connectionString));
    });
}

var app = builder.Build();
app.MapControllers();

// Keyed units of work are resolved from a scope, as controllers resolve them from request
// services; the scope ends once every migration has run.
using (var scope = app.Services.CreateScope())
{
    foreach (var (key, _, migrator) in databases)
    {
        // autoCommit: true commits the migration when the write ends instead of leaving the
        // transaction open for a filter, as UnitOfWorkTests expects.
        var result = await scope.ServiceProvider.GetRequiredKeyedService<IUnitOfWork<IDbTransaction>>(key)
            .WriteAsync(transaction => Task.FromResult(migrator.ApplyMigrations(transaction)), autoCommit: true);
        monitoring.LogInformation("Database {key}: {result}", key, result);
    }
}

app.Run();
