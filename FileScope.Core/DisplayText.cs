/*
 * Makes text that came from a file or its surroundings safe to show on one line. Every character
 * that would move the cursor, break the line, hide itself or reorder what follows is written as a
 * visible marker naming its code point, and the result is cut to a maximum length with a visible
 * mark. IsDeceptive is the one table of invisible, direction-changing and lookalike characters.
 * Escape writes <U+XXXX> for the command line, Reveal writes ⟨U+XXXX⟩ for the window and can keep
 * line breaks, and ContainsHidden tells whether a value has any character they would mark.
 */
using System.Buffers;
using System.Globalization;
using System.Text;

namespace FileScope.Core;

/// <summary>Printable forms of untrusted text.</summary>
public static class DisplayText
{
    /// <summary>Ends a value that was cut to its maximum length.</summary>
    private const string CutMark = "…";

    /// <summary>
    /// The value with every hidden character written as <c>&lt;U+XXXX&gt;</c>, at most
    /// <paramref name="maximumLength"/> characters long; an empty string for <see langword="null"/>.
    /// </summary>
    public static string Escape(string? value, int maximumLength = 1024)
        => Mark(value, maximumLength, "<U+", ">", keepLineBreaks: false) ?? string.Empty;

    /// <summary>
    /// The value with every hidden character written as <c>⟨U+XXXX⟩</c>, at most
    /// <paramref name="maximumLength"/> characters long; line feeds and carriage returns stay as
    /// they are when <paramref name="keepLineBreaks"/> is set. <see langword="null"/> for
    /// <see langword="null"/>.
    /// </summary>
    public static string? Reveal(string? value, int maximumLength, bool keepLineBreaks = false)
        => Mark(value, maximumLength, "⟨U+", "⟩", keepLineBreaks);

    /// <summary>Whether the value has a character that Escape and Reveal mark, line breaks included.</summary>
    public static bool ContainsHidden(string value)
    {
        for (var index = 0; index < value.Length;)
        {
            // An unpaired surrogate is marked too.
            if (Rune.DecodeFromUtf16(value.AsSpan(index), out var rune, out var consumed) != OperationStatus.Done
                || IsHidden(rune.Value))
            {
                return true;
            }

            index += consumed;
        }

        return false;
    }

    /// <summary>
    /// Whether a code point is invisible formatting, changes the direction of the text around it,
    /// or imitates an everyday letter, dot or slash that it is not.
    /// </summary>
    public static bool IsDeceptive(int codePoint)
    {
        if (!Rune.IsValid(codePoint))
        {
            return false;
        }

        // Format characters: soft hyphen, zero-width spaces and joiners, direction marks,
        // embeddings, overrides and isolates, invisible operators, the byte-order mark and tags.
        if (Rune.GetUnicodeCategory(new Rune(codePoint)) == UnicodeCategory.Format)
        {
            return true;
        }

        return codePoint switch
        {
            // Characters that draw nothing although they are not format characters: the
            // combining grapheme joiner, the Hangul fillers and the Khmer inherent vowels.
            0x034F or 0x115F or 0x1160 or 0x17B4 or 0x17B5 or 0x3164 or 0xFFA0 => true,
            // Lookalikes of the dot before an extension and of the path separators.
            0x2024 or 0x2044 or 0x2215 or 0x29F5 or 0x29F8 or 0xFF0E or 0xFF0F or 0xFF3C => true,
            // Fullwidth Latin letters and digits, and the mathematical letters and digits.
            >= 0xFF10 and <= 0xFF19 or >= 0xFF21 and <= 0xFF3A or >= 0xFF41 and <= 0xFF5A => true,
            >= 0x1D400 and <= 0x1D7FF => true,
            _ => false,
        };
    }

    /// <summary>
    /// Writes each hidden character of <paramref name="value"/> as <paramref name="open"/>, its
    /// code point in hexadecimal and <paramref name="close"/>; control characters, line and
    /// paragraph separators and unpaired surrogates count as hidden besides the deceptive ones.
    /// </summary>
    private static string? Mark(string? value, int maximumLength, string open, string close, bool keepLineBreaks)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumLength);
        if (value is null)
        {
            return null;
        }

        var builder = new StringBuilder(Math.Min(value.Length, maximumLength));
        // Where the text is cut if it turns out too long: after the last whole piece that leaves
        // room for the cut mark.
        var cut = -1;
        for (var index = 0; index < value.Length;)
        {
            string piece;
            if (Rune.DecodeFromUtf16(value.AsSpan(index), out var rune, out var consumed) != OperationStatus.Done)
            {
                // An unpaired surrogate is named by its own code unit.
                piece = open + ((int)value[index]).ToString("X4", CultureInfo.InvariantCulture) + close;
                consumed = 1;
            }
            else if (keepLineBreaks && rune.Value is '\n' or '\r')
            {
                piece = rune.ToString();
            }
            else if (IsHidden(rune.Value))
            {
                piece = open + rune.Value.ToString("X4", CultureInfo.InvariantCulture) + close;
            }
            else
            {
                piece = rune.ToString();
            }

            if (cut < 0 && builder.Length + piece.Length > maximumLength - CutMark.Length)
            {
                cut = builder.Length;
            }

            builder.Append(piece);
            if (builder.Length > maximumLength)
            {
                return builder.ToString(0, cut) + CutMark;
            }

            index += consumed;
        }

        return builder.ToString();
    }

    private static bool IsHidden(int codePoint)
        => Rune.IsControl(new Rune(codePoint)) || codePoint is 0x2028 or 0x2029 || IsDeceptive(codePoint);
}
