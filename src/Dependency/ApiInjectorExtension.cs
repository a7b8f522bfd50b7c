/*
 * Registers a scoped unit of work under the key that the caller's options callback sets. The
 * callback runs once at registration to read the key, and then again for each scope to build fresh
 * options, so it must be able to run repeatedly. The monitoring instance is taken from a static
 * factory, not from the container.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Jalvavik.Api.Data.Dependency;
using static Monitoring.Factory.MonitoringServiceFactory;

public static class ApiInjectorExtension
{
    public static IServiceCollection AddUnitOfWorkSupport<TDataContextTransaction>(
            this IServiceCollection services,
            Action<ApiUnitOfWorkOptions<TDataContextTransaction>>? options)
            where TDataContextTransaction : class
    {
        // A null callback throws InvalidOperationException, with the parameter name as its
        // message.
        if (options == null)
        {
            throw new InvalidOperationException(nameof(options));
        }

        var uowOptions = new ApiUnitOfWorkOptions<TDataContextTransaction>();
        options(uowOptions);
        
        services.AddKeyedScoped<IUnitOfWork<TDataContextTransaction>>(
            uowOptions.Key, (serviceProvider, serviceKey) =>
        {
            // A new options object is needed for each scope, because running the callback again on
            // the outer object would make UseDriver throw.
            var uowOptions = new ApiUnitOfWorkOptions<TDataContextTransaction>();
            options(uowOptions);
            return new UnitOfWork<TDataContextTransaction>(uowOptions, GetInstance<UnitOfWork<TDataContextTransaction>>());
        });
        return services;
    }
}
