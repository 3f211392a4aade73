/*
 * Copies a file metadata snapshot into the public record field by field. Only the attribute flags
 * are transformed, into readable names plus a fixed-width hex string; every other value, nulls
 * included, passes through unchanged.
 */
namespace FileScope.Core.Reporting;

using System.Globalization;

using FileScope.Contracts;

/// <summary>
/// A public, stable representation of a metadata snapshot.
/// </summary>
public sealed record FileReport(
    string Name,
    string FullPath,
    string Extension,
    long? SizeBytes,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? ModifiedAt,
    DateTimeOffset? AccessedAt,
    DateTimeOffset? MetadataChangedAt,
    IReadOnlyList<string>? Attributes,
    string? AttributesValue,
    int? HardLinkCount,
    bool? IsReparsePoint,
    string? LinkTarget,
    string? FileSystem,
    bool? IsNetworkPath)
{
    internal static FileReport From(FileMetadata metadata)
    {
        // When attributes are null, both the name list and the hex value stay null. Otherwise the
        // flags are cast to uint and written as eight upper-case hex digits, so a value of 32
        // gives "0x00000020".
        var attr = metadata.Attributes;
        return new(
            metadata.Name,
            metadata.FullPath,
            metadata.Extension,
            metadata.SizeBytes,
            metadata.CreatedUtc,
            metadata.LastModifiedUtc,
            metadata.LastAccessedUtc,
            metadata.MetadataChangedUtc,
            attr is null ? null : ReportNames.Attributes(attr.Value),
            attr is null ? null : "0x" + ((uint)attr.Value).ToString("X8", CultureInfo.InvariantCulture),
            metadata.HardLinkCount,
            metadata.IsReparsePoint,
            metadata.LinkTarget,
            metadata.FileSystem,
            metadata.IsNetworkPath);
    }
}
