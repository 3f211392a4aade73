/*
 * Decides whether a file's opening bytes are text and, if so, which kind. TryDecodeText takes at
 * most the first 8 KiB, chooses UTF-16 from a byte-order mark or else demands zero-free, valid
 * UTF-8 (forgiving a character cut by the sample end), then requires mostly printable characters.
 * Detect matches the decoded text, leading whitespace removed, against an ordered chain of
 * prefixes where the first match wins, falling back to plain Text at Low confidence.
 */
using System.Text;
using System.Text.Unicode;

namespace FileScope.Core.Identification;

/// <summary>Identifies text that has no signature: scripts, registry files, XML families and plain text.</summary>
internal static class TextRules
{
    // How much of a file is decoded when deciding what text it is.
    private const int TextSample = 8 * 1024;

    internal static void Detect(scoped in Header header, List<Candidate> candidates)
    {
        // Binary data, invalid UTF-8 and text with too many control characters all stop here with
        // no candidate.
        if (!TryDecodeText(in header, out var text, out var encoding))
        {
            return;
        }

        var leading = text.TrimStart();
        if (leading.StartsWith("#!", StringComparison.Ordinal))
        {
            var end = leading.IndexOf('\n');
            // The interpreter runs from after "#!" to the first line feed and is trimmed, so
            // "#!/bin/sh\r\n" gives "/bin/sh"; it goes into the details only when 1 to 120
            // characters long.
            var interpreter = (end < 0 ? leading[2..] : leading[2..end]).Trim();
            candidates.Add(new(KnownFileTypes.ShebangScript, IdentificationConfidence.Medium, 0,
                "Starts with an interpreter line \"#!\", which marks a script.",
                interpreter.Length > 0 && interpreter.Length <= 120 ? "interpreter \"" + DisplayText.Escape(interpreter, 120) + "\"" : null));
        }
        else if (leading.StartsWith("Windows Registry Editor Version 5.00", StringComparison.Ordinal)
            || leading.StartsWith("REGEDIT4", StringComparison.Ordinal))
        {
            candidates.Add(new(KnownFileTypes.RegistryScript, IdentificationConfidence.Medium, 0,
                "Starts with a registry import header; opening it asks Windows to change registry settings.", Details: encoding));
        }
        else if (leading.StartsWith("[InternetShortcut]", StringComparison.OrdinalIgnoreCase))
        {
            candidates.Add(new(KnownFileTypes.InternetShortcut, IdentificationConfidence.Medium, 0,
                "Starts with an \"[InternetShortcut]\" section.", Details: encoding));
        }
        else if (leading.StartsWith("-----BEGIN ", StringComparison.Ordinal))
        {
            candidates.Add(new(KnownFileTypes.Pem, IdentificationConfidence.Medium, 0,
                "Starts with a PEM \"-----BEGIN\" line.", Details: encoding));
        }
        else if (LooksLikeHtml(leading))
        {
            candidates.Add(new(KnownFileTypes.Html, IdentificationConfidence.Medium, 0,
                "Starts with an HTML document type or <html> element.", Details: encoding));
        }
        else if (leading.StartsWith("<svg", StringComparison.OrdinalIgnoreCase)
            || (leading.StartsWith("<?xml", StringComparison.Ordinal) && leading.Contains("<svg", StringComparison.Ordinal)))
        {
            // HTML is tested first and SVG before generic XML, so an XML declaration followed
            // anywhere in the sample by "<svg" is reported as SVG rather than Xml.
            candidates.Add(new(KnownFileTypes.Svg, IdentificationConfidence.Medium, 0,
                "XML text containing an <svg> element.", Details: encoding));
        }
        else if (leading.StartsWith("<?xml", StringComparison.Ordinal))
        {
            candidates.Add(new(KnownFileTypes.Xml, IdentificationConfidence.Medium, 0,
                "Starts with an XML declaration \"<?xml\".", Details: encoding));
        }
        else
        {
            candidates.Add(new(KnownFileTypes.Text, IdentificationConfidence.Low, 0,
                "The first bytes decode as " + encoding + " text with no binary content.", Details: encoding));
        }
    }

    private static bool LooksLikeHtml(string text) =>
        text.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase)
        || text.StartsWith("<html", StringComparison.OrdinalIgnoreCase)
        || text.StartsWith("<head", StringComparison.OrdinalIgnoreCase)
        || text.StartsWith("<hta:", StringComparison.OrdinalIgnoreCase);

    internal static bool TryDecodeText(scoped in Header header, out string text, out string encoding)
    {
        var decodable = header.Bytes[..Math.Min(TextSample, header.Length)];
        text = string.Empty;
        encoding = string.Empty;
        if (decodable.IsEmpty)
        {
            return false;
        }

        // FF FE 00 00, also the UTF-32 little-endian mark, is not taken as UTF-16; it falls to the
        // branch below and fails the zero-byte test.
        if (decodable.StartsWith(new byte[] { 0xFF, 0xFE }) && !decodable.StartsWith(new byte[] { 0xFF, 0xFE, 0x00, 0x00 }))
        {
            encoding = "UTF-16 (little-endian)";
            // The two mark bytes are skipped; zero bytes are allowed in UTF-16 and are only
            // refused later if they decode to U+0000.
            text = DecodeUtf16(decodable[2..], bigEndian: false);
        }
        else if (decodable.StartsWith(new byte[] { 0xFE, 0xFF }))
        {
            encoding = "UTF-16 (big-endian)";
            text = DecodeUtf16(decodable[2..], bigEndian: true);
        }
        else
        {
            var hasByteOrderMark = decodable.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF });
            var payload = hasByteOrderMark ? decodable[3..] : decodable;
            if (payload.Contains((byte)0))
            {
                // Byte zero appears in no text encoding.
                return false;
            }

            // The sample may end in the middle of a multi-byte character, so only that
            // ending may be dropped; a genuinely invalid sequence still fails here.
            var valid = Utf8PrefixLength(payload, allowTruncatedEnd: header.Length < header.FileLength || decodable.Length == TextSample);
            // valid is the count of bytes to decode; trailing bytes are forgiven only when fewer
            // bytes were read than the file holds or when the sample fills all 8192 bytes.
            if (valid < 0)
            {
                return false;
            }

            text = Encoding.UTF8.GetString(payload[..valid]);
            encoding = hasByteOrderMark ? "UTF-8 (with byte-order mark)" : Ascii.IsValid(payload) ? "ASCII" : "UTF-8";
        }

        // A failure here leaves text and encoding filled with the decoded sample, unlike the early
        // returns, which leave them empty.
        return IsMostlyPrintable(text);
    }

    private static string DecodeUtf16(scoped ReadOnlySpan<byte> bytes, bool bigEndian)
    {
        // Discard a trailing odd byte rather than reading past the end.
        var length = bytes.Length & ~1;
        // Masking the low bit drops an odd final byte, so 7 bytes decode as 6, three characters.
        return (bigEndian ? Encoding.BigEndianUnicode : Encoding.Unicode).GetString(bytes[..length]);
    }

    /// <summary>The number of leading bytes forming valid UTF-8, or <c>-1</c> if the bytes are not valid UTF-8.</summary>
    /// <remarks>
    /// The decodable sample has a fixed size, so it may end part-way through a character; when that is
    /// allowed, the trailing one to three bytes are ignored rather than rejecting the file.
    /// </remarks>
    private static int Utf8PrefixLength(scoped ReadOnlySpan<byte> bytes, bool allowTruncatedEnd)
    {
        // Example: a payload ending in E2 82, the first two bytes of a three-byte character, fails
        // here and again with one byte dropped, then passes with two dropped, returning Length -
        // 2.
        if (Utf8.IsValid(bytes))
        {
            return bytes.Length;
        }

        if (allowTruncatedEnd)
        {
            for (var dropped = 1; dropped <= 3 && dropped < bytes.Length; dropped++)
            {
                if (Utf8.IsValid(bytes[..^dropped]))
                {
                    return bytes.Length - dropped;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Whether the text is mostly tab, line-break and printable characters.
    /// A handful of control characters is tolerated: PostScript and plist files contain them.
    /// </summary>
    private static bool IsMostlyPrintable(string text)
    {
        if (text.Length == 0)
        {
            return false;
        }

        var control = 0;
        foreach (var character in text)
        {
            // U+0000 can only come from the UTF-16 paths, since zero bytes were already refused
            // before UTF-8 decoding.
            if (character == 0)
            {
                return false;
            }

            // char.IsControl also counts DEL and the C1 range; tab, line feed, carriage return,
            // form feed and escape are not counted.
            if (char.IsControl(character) && character is not '\t' and not '\n' and not '\r' and not '\f' and not (char)27)
            {
                control++;
            }
        }

        // At most 1% may be control characters: 500 characters tolerate 5, and a sixth fails.
        return control * 100 <= text.Length;
    }
}
