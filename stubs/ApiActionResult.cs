// Stand-in for the Jalvavik.Api.Core package: the API's own action result, written as JSON.
using Microsoft.AspNetCore.Mvc;

namespace Jalvavik.Api.Core.Response;

/// <summary>
/// Writes its value as JSON with status 200.
/// </summary>
public class ApiActionResult(object? value) : JsonResult(value)
{
}
