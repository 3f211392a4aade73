/*
 * Writes the numbers, sizes, times and durations that the report and the progress line show, in
 * the culture and local time zone this computer had when Current was called. Sizes follow the
 * command line's rule: the exact byte count, and one decimal in binary units from 1 KiB up.
 * TimestampUtc is the one culture-invariant form, for the closing line of a copied report.
 */
using System.Globalization;

namespace FileScope.Presentation.Formatting;

/// <summary>How values read on this computer.</summary>
public sealed class ValueFormat
{
    /// <summary>Binary units, each 1024 times the one before it, from KiB up.</summary>
    private static readonly string[] Units = ["KiB", "MiB", "GiB", "TiB", "PiB", "EiB"];

    private readonly TimeZoneInfo _timeZone;

    private ValueFormat(CultureInfo culture, TimeZoneInfo timeZone)
    {
        Culture = culture;
        _timeZone = timeZone;
    }

    /// <summary>The culture numbers and times are written in.</summary>
    public CultureInfo Culture { get; }

    /// <summary>This computer's current culture and the provider's local time zone.</summary>
    public static ValueFormat Current(TimeProvider time) => new(CultureInfo.CurrentCulture, time.LocalTimeZone);

    /// <summary>
    /// The short form of a size: the byte count below 1 KiB, for example "512 bytes", otherwise
    /// one decimal in the largest unit that keeps the value at 1 or more, for example "1.5 KiB".
    /// </summary>
    public string ShortSize(long bytes)
    {
        if (bytes < 1024)
        {
            return Bytes(bytes);
        }

        // Starts at -1 because bytes is at least 1024, so the loop runs at least once; long's
        // largest value is below 1024 EiB, so the last unit is never passed.
        double value = bytes;
        var index = -1;
        while (value >= 1024 && index < Units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return value.ToString("0.0", Culture) + " " + Units[index];
    }

    /// <summary>
    /// The exact byte count, with the short form after it from 1 KiB up, for example
    /// "1,536 bytes (1.5 KiB)".
    /// </summary>
    public string Size(long bytes) => bytes < 1024 ? Bytes(bytes) : Bytes(bytes) + " (" + ShortSize(bytes) + ")";

    /// <summary>A count with the culture's group separators, for example "1,234".</summary>
    public string Number(long value) => value.ToString("N0", Culture);

    /// <summary>A moment in the local time zone, in the culture's short date and long time.</summary>
    public string Timestamp(DateTimeOffset value) => TimeZoneInfo.ConvertTime(value, _timeZone).ToString("G", Culture);

    /// <summary>
    /// How long something took: "less than 1 ms", whole milliseconds below a second, seconds with
    /// one decimal below a minute, and whole minutes and seconds after that. Each is cut, not
    /// rounded, so 999.9 ms never reads as 1,000 ms.
    /// </summary>
    public string Duration(TimeSpan duration)
    {
        if (duration < TimeSpan.FromMilliseconds(1))
        {
            return "less than 1 ms";
        }

        if (duration < TimeSpan.FromSeconds(1))
        {
            return Number((long)duration.TotalMilliseconds) + " ms";
        }

        if (duration < TimeSpan.FromMinutes(1))
        {
            return (Math.Floor(duration.TotalSeconds * 10) / 10).ToString("0.0", Culture) + " s";
        }

        return Number((long)duration.TotalMinutes) + " min " + duration.Seconds.ToString(Culture) + " s";
    }

    /// <summary>A moment in UTC, the same on every computer, for example "2026-12-15 21:26:18 UTC".</summary>
    public static string TimestampUtc(DateTimeOffset value)
        => value.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);

    /// <summary>A byte count with its noun, "1 byte" in the singular.</summary>
    private string Bytes(long bytes) => Number(bytes) + (bytes == 1 ? " byte" : " bytes");
}
