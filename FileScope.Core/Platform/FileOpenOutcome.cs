/*
 * Records the result of trying to open a target: either an opened file with Completed status, or a
 * failure status with a reason and metadata. The private constructor forces construction through
 * Opened and Failed, which keep Status Completed exactly when File is non-null.
 */
using FileScope.Contracts;
using System.IO;

namespace FileScope.Core.Platform;

/// <summary>Outcome of safely opening an inspectable target.</summary>
public sealed class FileOpenOutcome
{
    private FileOpenOutcome(InspectionStatus status, string? detail, FileMetadata metadata, IInspectableFile? file)
    {
        Status = status;
        Detail = detail;
        Metadata = metadata;
        File = file;
    }

    public InspectionStatus Status { get; }
    public string? Detail { get; }
    public FileMetadata Metadata { get; }
    public IInspectableFile? File { get; }

    public static FileOpenOutcome Opened(IInspectableFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // Metadata is taken from the file itself, so an opened outcome cannot carry metadata that
        // disagrees with its file.
        return new FileOpenOutcome(InspectionStatus.Completed, null, file.Metadata, file);
    }

    public static FileOpenOutcome Failed(InspectionStatus status, string detail, FileMetadata metadata)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(detail);
        ArgumentNullException.ThrowIfNull(metadata);
        return status is InspectionStatus.Completed
            ? throw new ArgumentOutOfRangeException(nameof(status), "A failed outcome cannot be Completed.")
            : new FileOpenOutcome(status, detail, metadata, null);
    }
}

/// <summary>Metadata fields that prove the opened object is unchanged.</summary>
public readonly record struct FileVersionStamp(
    long Length,
    DateTimeOffset? LastWriteUtc,
    DateTimeOffset? ChangeUtc);
