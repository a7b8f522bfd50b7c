/*
 * Carries only the choice of database driver type.
 */
using Jalvavik.Core.Extensions;
using Jalvavik.Api.Data.Provider;

namespace Jalvavik.Api.Data.Dependency;

public class ApiUnitOfWorkDbDriverOptions
{
    public UnitOfWorkDriverType DriverType { get; set; }
}
