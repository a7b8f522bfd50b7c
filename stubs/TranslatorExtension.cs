// Stand-in for the Jalvavik.Localization package: a small table of texts by key.
using System.Collections.Generic;

namespace Jalvavik.Localization;

/// <summary>
/// Gives the text for a key, or the key itself where the table has none.
/// </summary>
public static class TranslatorExtension
{
    private static readonly Dictionary<string, string> _texts = new()
    {
        ["General.Fatal"] = "An unexpected error occurred. Please try again later."
    };

    public static string Translate(string key)
    {
        return _texts.GetValueOrDefault(key, key);
    }
}
