// Stand-in for the Jalvavik.Api.Core package: the exception that src/ throws.
using System;

namespace Jalvavik.Api.Core.Exceptions;

/// <summary>
/// A failure the API can't recover from; its message is safe to show to the caller.
/// </summary>
public class ApiFatalException(string message) : Exception(message)
{
}
