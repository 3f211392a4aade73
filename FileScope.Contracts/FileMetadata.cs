/*
 * Immutable record of file-system metadata in which only Name is required. Every other property is
 * nullable and may be left null.
 */
using System;
using System.IO;

namespace FileScope.Contracts;

public sealed record FileMetadata
{
    public required string Name { get; init; }

    public string? FullPath { get; init; }

    public string? Extension { get; init; }

    public long? SizeBytes { get; init; }

    public DateTimeOffset? CreatedUtc { get; init; }

    public DateTimeOffset? LastModifiedUtc { get; init; }

    public DateTimeOffset? LastAccessedUtc { get; init; }

    public DateTimeOffset? MetadataChangedUtc { get; init; }

    /// <summary>
    /// FileAttributes is the System.IO flags enum, so one value can combine several attributes,
    /// such as ReadOnly and Hidden.
    /// </summary>
    public FileAttributes? Attributes { get; init; }

    public int? HardLinkCount { get; init; }

    public bool? IsReparsePoint { get; init; }

    public string? LinkTarget { get; init; }

    public string? FileSystem { get; init; }

    public bool? IsNetworkPath { get; init; }
}
