/*
 * Reads a Mark-of-the-Web stream as INI-style text and builds a result whose status is always
 * Present, with any gaps explained in Detail. Decode turns the bytes into text. Parse then keeps
 * only key=value lines under a [ZoneTransfer] header.
 */
using FileScope.Contracts;
using System.Globalization;
using System.Text;

namespace FileScope.Core.Platform;

/// <summary>Parses zone transfer information from a bounded Mark-of-the-Web stream.</summary>
public static class ZoneIdentifierParser
{
    public const int MaximumBytes = 64 * 1024;
    /// <summary>
    /// RawContent keeps at most 8192 characters of the decoded text and cuts a longer text to that
    /// length.
    /// </summary>
    public const int MaximumRawCharacters = 8 * 1024;

    public static MarkOfTheWebResult Parse(ReadOnlySpan<byte> content, bool truncated)
    {
        var text = Decode(content);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool inZoneTransfer = false;
        bool foundZoneTransfer = false;
        foreach (var candidate in text.Split('\n'))
        {
            var line = candidate.Trim().TrimEnd('\r').Trim();
            if (line.Length == 0 || line[0] is '#' or ';') continue;
            // Any header ends the current section, so keys under a later [Other] header are
            // ignored; foundZoneTransfer stays true once [ZoneTransfer] is seen.
            if (line[0] == '[')
            {
                inZoneTransfer = line.Equals("[ZoneTransfer]", StringComparison.OrdinalIgnoreCase);
                foundZoneTransfer |= inZoneTransfer;
                continue;
            }
            var separator = line.IndexOf('=', StringComparison.Ordinal);
            if (!inZoneTransfer || separator <= 0) continue;
            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            // Keys match case-insensitively and TryAdd keeps the first, so ZoneId=3 followed by
            // zoneid=4 yields 3.
            values.TryAdd(key, value);
        }

        // A missing or non-numeric ZoneId such as 0x3 gives null; only 0 through 4 become a Zone.
        var zoneId = ParseInteger(values.GetValueOrDefault("ZoneId"));
        var details = new List<string>();
        if (!foundZoneTransfer) details.Add("The stream has no [ZoneTransfer] section.");
        else if (zoneId is null)
            details.Add(values.ContainsKey("ZoneId") ? "Its ZoneId value is not a number." : "It has no ZoneId value.");
        if (truncated) details.Add($"The stream is unusually large; only its first {MaximumBytes / 1024} KiB were read.");
        return new MarkOfTheWebResult
        {
            Status = MarkOfTheWebStatus.Present,
            ZoneId = zoneId,
            Zone = zoneId is >= 0 and <= 4 ? (SecurityZone)zoneId.Value : null,
            ReferrerUrl = NullIfEmpty(values.GetValueOrDefault("ReferrerUrl")),
            HostUrl = NullIfEmpty(values.GetValueOrDefault("HostUrl")),
            LastWriterPackageFamilyName = NullIfEmpty(values.GetValueOrDefault("LastWriterPackageFamilyName")),
            AppZoneId = ParseInteger(values.GetValueOrDefault("AppZoneId")),
            RawContent = text.Length <= MaximumRawCharacters ? text : text[..MaximumRawCharacters],
            Detail = details.Count == 0 ? null : string.Join(" ", details),
        };
    }

    private static string Decode(ReadOnlySpan<byte> content)
    {
        // A UTF-16 byte order mark selects the matching encoding and is skipped. Otherwise a UTF-8
        // mark is dropped and strict UTF-8 is tried first, with Latin1 as the fallback because it
        // accepts any byte sequence.
        if (content.StartsWith<byte>([0xFF, 0xFE])) return Encoding.Unicode.GetString(content[2..]);
        if (content.StartsWith<byte>([0xFE, 0xFF])) return Encoding.BigEndianUnicode.GetString(content[2..]);
        if (content.StartsWith<byte>([0xEF, 0xBB, 0xBF])) content = content[3..];
        try { return new UTF8Encoding(false, true).GetString(content); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(content); }
    }

    /// <summary>
    /// Only a leading sign is allowed, so -1 parses while 1,000 or 2.0 give null, as does null
    /// input.
    /// </summary>
    private static int? ParseInteger(string? value)
        => int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;

    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;
}
