using System.Text.RegularExpressions;
using System.Windows.Media;

namespace Stash.Core;

/// <summary>What a copied text reads as: a link, a colour, source code or plain text (see <see cref="Sub"/>).</summary>
public static class Classify
{
    /// <summary>
    /// Anchored and without whitespace, so a link inside a sentence reads as text.
    /// </summary>
    private static readonly Regex Url = new(@"^(https?|ftp)://\S+$", RegexOptions.IgnoreCase);
    private static readonly Regex Hex = new("^#([0-9a-f]{3}|[0-9a-f]{6})$", RegexOptions.IgnoreCase);
    private static readonly Regex Rgb = new(@"^rgb\(\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})\s*\)$", RegexOptions.IgnoreCase);

    // A line reads as code when it ends like a statement or a block, or opens like a declaration.
    private static readonly Regex CodeLine = new(
        @"([;{}]|\)\s*:|=>)\s*$|^\s*(#include|import |from \S+ import|using |package |def |class |function |fn |func |var |let |const |public |private |static |return\b|if\s*\(|for\s*\(|while\s*\(|SELECT |<\?php|<!DOCTYPE|</?[a-z]+[ >])",
        RegexOptions.IgnoreCase);

    public static int Of(string text)
    {
        var t = text.Trim();
        if (Url.IsMatch(t)) return Sub.Link;
        // A link is checked before a colour, and a colour before code.
        if (Parse(t) != null) return Sub.Colour;

        var lines = t.Split('\n').Where(l => l.Trim().Length > 0).ToList();
        var code = lines.Count(l => CodeLine.IsMatch(l));
        // Prose has the odd semicolon; code has them on most lines.
        return code > 0 && code * 2 >= lines.Count ? Sub.Code : 0;
    }

    /// <summary>The colour a text names, for painting its swatch.</summary>
    public static Color? Colour(string text)
        => Parse(text.Trim()) is { } c ? Color.FromRgb(c.R, c.G, c.B) : null;

    private static (byte R, byte G, byte B)? Parse(string t)
    {
        if (Hex.Match(t) is { Success: true } hex)
        {
            var h = hex.Groups[1].Value;
            // Each digit is doubled: "f0a" becomes "ff00aa".
            if (h.Length == 3) h = string.Concat(h.Select(c => new string(c, 2)));
            var v = Convert.ToInt32(h, 16);
            return ((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }
        if (Rgb.Match(t) is { Success: true } rgb)
        {
            var parts = rgb.Groups.Values.Skip(1).Select(g => int.Parse(g.Value)).ToArray();
            // \d{1,3} allows up to 999, so rgb(300,0,0) is not a colour.
            if (parts.All(p => p <= 255)) return ((byte)parts[0], (byte)parts[1], (byte)parts[2]);
        }
        return null;
    }
}
