using System.Globalization;

namespace Stash.Core;

/// <summary>The changes a text can be pasted or copied with (Ctrl+T in the list, "Copy changed" in History).</summary>
public static class Transforms
{
    public static readonly (string Name, Func<string, string> Run)[] All =
    [
        ("Trim", t => t.Trim()),
        ("UPPER CASE", t => t.ToUpper()),
        ("lower case", t => t.ToLower()),
        ("Title Case", t => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(t.ToLower())),
        ("No line breaks", t => string.Join(" ", Lines(t).Select(l => l.Trim()).Where(l => l != ""))),
        ("Sort lines", t => string.Join("\r\n", Lines(t).Order(StringComparer.CurrentCulture))),
        ("Remove duplicate lines", t => string.Join("\r\n", Lines(t).Distinct())),
    ];

    /// <summary>
    /// CRLF is tried before LF, so "a\r\nb" gives two lines. A lone "\r" stays inside its line.
    /// </summary>
    private static string[] Lines(string text) => text.Split(["\r\n", "\n"], StringSplitOptions.None);
}
