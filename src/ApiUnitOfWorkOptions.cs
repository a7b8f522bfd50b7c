/*
 * Holds the settings that one unit of work is built from: a driver, a key, and a connection time
 * limit that defaults to 60 seconds. Validate must pass before the settings are used, and it
 * rejects a missing key or a missing driver.
 */
using Jalvavik.Core.Extensions;
using System;

namespace Jalvavik.Api.Data;

public class ApiUnitOfWorkOptions<TDataContextTransaction>
    where TDataContextTransaction : class
{
    public Provider.IUnitOfWorkDriver<TDataContextTransaction> Driver { get; private set; }
    public string Key {  get; set; }
    public int MaxConnectionTimeSeconds {  get; set; } = 60;    

    /// <summary>
    /// Throws on a null driver, and on any second call even with the same driver, so one options
    /// object can only ever name one driver.
    /// </summary>
    public void UseDriver(Provider.IUnitOfWorkDriver<TDataContextTransaction> driver)
    {
        ArgumentNullException.ThrowIfNull(driver, nameof(driver));
        if (Driver != null)
        {
            throw new InvalidOperationException($"A Driver of type {Driver.DriverType} already configured");
        }
        Driver = driver;
    }

    public void Validate()
    {
        if (!Key.IsValidStr())
        {
            throw new InvalidOperationException("Key is required");
        }

        if (Driver == null)
        {
            throw new InvalidOperationException("Driver is null");
        }
    }

}
