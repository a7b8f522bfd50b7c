// Stand-in for the Jalvavik.Core package: the one string check that src/ calls.
namespace Jalvavik.Core.Extensions;

/// <summary>
/// Checks on strings.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// True for a string that is not null, empty or blank.
    /// </summary>
    public static bool IsValidStr(this string? value)
    {
        return !string.IsNullOrWhiteSpace(value);
    }
}
