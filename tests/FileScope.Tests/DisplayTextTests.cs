/*
 * The escaping that keeps text from a file on one terminal line and shows what hides in it, and
 * the name check that reports such characters.
 */
using FileScope.Core;
using FileScope.Core.Assessment;

namespace FileScope.Tests;

/// <summary>
/// The tests call DisplayText.Escape and FileNames.DeceptiveCharacters directly with literal
/// strings and compare the results exactly, including how a too-long value is cut.
/// </summary>
public sealed class DisplayTextTests
{
    /// <summary>
    /// Each hidden character becomes &lt;U+XXXX&gt; with four uppercase hex digits, while visible
    /// accented letters pass through. Null gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("plain café.txt", "plain café.txt")]
    [InlineData("a\u001B[2Jb\r\n", "a<U+001B>[2Jb<U+000D><U+000A>")]
    [InlineData("invoice\u202Efdp.exe", "invoice<U+202E>fdp.exe")]
    [InlineData("one\u2028two", "one<U+2028>two")]
    [InlineData("zero\u200Bwidth\uFEFF", "zero<U+200B>width<U+FEFF>")]
    [InlineData("file\u2024exe", "file<U+2024>exe")]
    [InlineData(null, "")]
    public void Escape_marks_every_hidden_character(string? value, string expected)
        => Assert.Equal(expected, DisplayText.Escape(value));

    [Fact]
    public void Escape_names_an_unpaired_surrogate_by_its_code_unit()
        => Assert.Equal("half <U+D800> pair", DisplayText.Escape("half \uD800 pair"));

    [Fact]
    public void Escape_cuts_at_the_maximum_with_a_visible_mark_and_never_splits_a_marker()
    {
        // The maximum counts the ellipsis: 5 leaves four characters and the ellipsis. A value of
        // exactly 5 characters is not cut.
        Assert.Equal("abcd…", DisplayText.Escape("abcdefgh", 5));
        Assert.Equal("abcde", DisplayText.Escape("abcde", 5));
        // Escaped, this is "ab<U+202E>cd", 12 characters. Cutting at 8 would split the marker, so
        // the whole marker is dropped and "ab…" is left.
        Assert.Equal("ab…", DisplayText.Escape("ab\u202Ecd", 8));
    }

    [Fact]
    public void Deceptive_name_characters_are_listed_once_in_order()
        => Assert.Equal([0x202E, 0x200B], FileNames.DeceptiveCharacters("a\u202Eb\u200Bc\u202E.txt"));
}
