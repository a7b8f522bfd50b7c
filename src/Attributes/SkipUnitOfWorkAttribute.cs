/*
 * Marks a controller or action so the unit-of-work filter skips its commit or rollback, for one
 * key or, when the key is null, for every key.
 */
using System;

namespace Jalvavik.Api.Data.Attributes;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class SkipUnitOfWorkAttribute(string? unitOfWorkKey = null) : Attribute
{
    public string? UnitOfWorkKey {  get; private set; } = unitOfWorkKey;
}
