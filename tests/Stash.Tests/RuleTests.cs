/*
 * Checks the core library's rules against fixed inputs and literal expected results. It covers how
 * copied text is classified as a link, a colour, code or prose, and the seven named text
 * transforms. It also covers card-number and one-time-code detection, case-insensitive file
 * hashing, and building and reading CF_HTML clipboard payloads. Each test calls a static member
 * directly, so none touches the shared database.
 */
using System.Text;
using Stash.Core;
using Xunit;

namespace Stash.Tests;

public class RuleTests
{
    /// <summary>
    /// An expected sub of 0 means prose: a link must fill the whole trimmed text, and an rgb
    /// channel over 255 or a five-digit hex value is rejected.
    /// </summary>
    [Theory]
    [InlineData("  https://example.com/a?b=c  ", Sub.Link)]
    [InlineData("see https://example.com", 0)]
    [InlineData("#F2A63B", Sub.Colour)]
    [InlineData("#fff", Sub.Colour)]
    [InlineData("rgb(12, 200, 255)", Sub.Colour)]
    [InlineData("rgb(300, 0, 0)", 0)]
    [InlineData("#12345", 0)]
    [InlineData("function add(a, b) {\n  return a + b;\n}", Sub.Code)]
    [InlineData("Lunch is at noon; bring the slides.\nThe room is booked.\nSee you there.", 0)]
    public void Classify_tells_links_colours_and_code_from_prose(string text, int sub)
        => Assert.Equal(sub, Classify.Of(text));

    [Fact]
    public void Each_transform_changes_the_text_as_named()
    {
        // Transforms are keyed by Name, so renaming one breaks the lookups below, and two equal
        // names would make ToDictionary throw.
        var run = Transforms.All.ToDictionary(t => t.Name, t => t.Run);
        Assert.Equal(7, run.Count);
        Assert.Equal("a b", run["Trim"]("  a b \n"));
        Assert.Equal("MIXED ÄÖ", run["UPPER CASE"]("Mixed äö"));
        Assert.Equal("mixed äö", run["lower case"]("MIXED ÄÖ"));
        Assert.Equal("The Big Deal", run["Title Case"]("the BIG deal"));
        Assert.Equal("one two three", run["No line breaks"]("one\r\n  two\n\nthree"));
        // Lines come back joined with \r\n whatever separators went in.
        Assert.Equal("apple\r\nbanana\r\ncherry", run["Sort lines"]("cherry\napple\r\nbanana"));
        // The first occurrence of each line is kept, in its original order.
        Assert.Equal("b\r\na", run["Remove duplicate lines"]("b\na\nb\na"));
    }

    /// <summary>
    /// Spaces and dashes are skipped as separators, while any other non-digit rejects the text.
    /// </summary>
    [Theory]
    [InlineData("4111 1111 1111 1111", true)]
    [InlineData("4111-1111-1111-1111", true)]
    [InlineData("4111111111111112", false)]      // fails the Luhn check
    [InlineData("4111 1111 1111 111a", false)]
    [InlineData("411111111111", false)]          // 12 digits
    [InlineData("41111111111111111111", false)]  // 20 digits
    public void Card_numbers_are_recognised(string text, bool card)
        => Assert.Equal(card, Privacy.LooksLikeCard(text));

    [Theory]
    [InlineData(" 482913 ", true)]
    [InlineData("482 913", true)]
    [InlineData("123", false)]
    [InlineData("123456789", false)]
    [InlineData("48a913", false)]
    public void One_time_codes_are_recognised(string text, bool code)
        => Assert.Equal(code, Privacy.LooksLikeCode(text));

    [Fact]
    public void File_hashes_ignore_case()
    {
        Assert.Equal(Hashing.OfFiles([@"C:\Docs\Plan.txt"]), Hashing.OfFiles([@"c:\docs\PLAN.TXT"]));
        Assert.NotEqual(Hashing.OfFiles([@"C:\a.txt"]), Hashing.OfFiles([@"C:\b.txt"]));
    }

    [Fact]
    public void Cf_html_offsets_count_utf8_bytes()
    {
        const string fragment = "<b>Grüße – 日本</b>";
        // Trailing NUL bytes are trimmed before the payload is parsed.
        var payload = Encoding.UTF8.GetString(Clip.HtmlFormat(fragment)).TrimEnd('\0');

        Assert.Equal(fragment, Clip.HtmlFragment(payload));
        // The offset is a ten-character field and counts bytes of the UTF-8 payload, not
        // characters, so the umlauts and CJK text would shift a character-based offset.
        var start = int.Parse(payload.Split("StartFragment:")[1][..10]);
        Assert.Equal(fragment, Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(payload)[start..]).Split("<!--EndFragment-->")[0]);
    }

    [Fact]
    public void Cf_html_without_offsets_falls_back_to_the_comment_markers()
    {
        // With no offset header, the text between the comment markers is used, and with no markers
        // the input is returned unchanged.
        Assert.Equal("<i>x</i>", Clip.HtmlFragment("Version:0.9\r\n<html><body><!--StartFragment--><i>x</i><!--EndFragment--></body></html>"));
        Assert.Equal("<p>bare</p>", Clip.HtmlFragment("<p>bare</p>"));
    }
}
