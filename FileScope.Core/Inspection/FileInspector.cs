/*
 * The engine behind IFileInspector. It opens the path through the platform's file source and
 * learns everything from the one opened file: a version stamp before any read, the first bytes for
 * the type, the whole content for the SHA-256, then the signature and the Mark-of-the-Web when
 * asked. A second stamp after hashing tells whether the file changed while it was read. A failed
 * open still gives a whole result, and FindingsBuilder turns either into findings.
 */
using System.Security.Cryptography;
using FileScope.Core.Assessment;
using FileScope.Core.Identification;
using FileScope.Core.Platform;

namespace FileScope.Core.Inspection;

/// <summary>
/// Inspects one file without running, changing or uploading it. Touches no file system itself:
/// every read goes through the <see cref="IFileSource"/> it is given.
/// </summary>
public sealed class FileInspector : IFileInspector
{
    /// <summary>How much is read at a time while hashing; progress is reported once per read.</summary>
    private const int HashBufferLength = 1024 * 1024;

    private readonly IFileSource _source;
    private readonly TimeProvider _timeProvider;

    public FileInspector(IFileSource source, TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        _source = source;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Runs on a worker thread. Cancellation throws <see cref="OperationCanceledException"/>.
    /// </summary>
    public Task<FileInspectionResult> InspectAsync(
        FileInspectionRequest request,
        IProgress<InspectionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.Run(() => Inspect(request, progress, cancellationToken), cancellationToken);
    }

    private FileInspectionResult Inspect(
        FileInspectionRequest request, IProgress<InspectionProgress>? progress, CancellationToken cancellationToken)
    {
        var startedAt = _timeProvider.GetUtcNow();
        var started = _timeProvider.GetTimestamp();

        progress?.Report(new InspectionProgress(InspectionStage.Opening));
        var outcome = _source.Open(request.Path, request.AllowCloudDownload, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (outcome.File is not { } file)
        {
            var unread = new FileTypeResult
            {
                Status = FileTypeStatus.Unavailable,
                Detail = "The file could not be opened, so its content was not read.",
            };
            return Finish(new FileInspectionResult
            {
                RequestedPath = request.Path,
                Status = outcome.Status,
                StatusDetail = outcome.Detail,
                StartedAtUtc = startedAt,
                Duration = TimeSpan.Zero,
                Stability = ContentStability.NotRead,
                Metadata = outcome.Metadata,
                Type = unread,
                Extension = ExtensionAssessor.Assess(outcome.Metadata.Extension ?? string.Empty, unread),
                Hash = request.ComputeSha256
                    ? new HashResult { Status = HashStatus.Unavailable, Detail = outcome.Detail }
                    : new HashResult { Status = HashStatus.NotRequested },
                Signature = new SignatureResult { Status = SignatureStatus.NotChecked },
                MarkOfTheWeb = new MarkOfTheWebResult { Status = MarkOfTheWebStatus.NotChecked },
            }, started);
        }

        using (file)
        {
            progress?.Report(new InspectionProgress(InspectionStage.ReadingMetadata));
            var metadata = file.Metadata;
            var version = file.CaptureVersion();

            progress?.Report(new InspectionProgress(InspectionStage.IdentifyingType));
            var type = DetectType(file, version.Length);
            var extension = ExtensionAssessor.Assess(metadata.Extension ?? string.Empty, type);
            cancellationToken.ThrowIfCancellationRequested();

            var hash = request.ComputeSha256
                ? Hash(file, version, progress, cancellationToken)
                : new HashResult { Status = HashStatus.NotRequested };
            var stability = hash.Status switch
            {
                HashStatus.FileChanged => ContentStability.Changed,
                HashStatus.Computed when file.WritersExcluded => ContentStability.Stable,
                HashStatus.Computed => ContentStability.NoChangeDetected,
                _ => ContentStability.NotRead,
            };

            SignatureResult signature = new() { Status = SignatureStatus.NotChecked };
            if (request.VerifySignature)
            {
                progress?.Report(new InspectionProgress(InspectionStage.VerifyingSignature));
                signature = file.VerifySignature(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
            }

            MarkOfTheWebResult mark = new() { Status = MarkOfTheWebStatus.NotChecked };
            if (request.ReadMarkOfTheWeb)
            {
                progress?.Report(new InspectionProgress(InspectionStage.ReadingMarkOfTheWeb));
                mark = file.ReadMarkOfTheWeb(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
            }

            return Finish(new FileInspectionResult
            {
                RequestedPath = request.Path,
                Status = InspectionStatus.Completed,
                StartedAtUtc = startedAt,
                Duration = TimeSpan.Zero,
                Stability = stability,
                Metadata = metadata,
                Type = type,
                Extension = extension,
                Hash = hash,
                Signature = signature,
                MarkOfTheWeb = mark,
            }, started);
        }
    }

    private FileInspectionResult Finish(FileInspectionResult result, long started)
        => result with
        {
            Duration = _timeProvider.GetElapsedTime(started),
            Findings = FindingsBuilder.Build(result),
        };

    /// <summary>Identifies the content from its first <see cref="FileTypeDetector.HeaderLength"/> bytes.</summary>
    private static FileTypeResult DetectType(IInspectableFile file, long length)
    {
        var header = new byte[FileTypeDetector.HeaderLength];
        int count;
        try
        {
            count = ReadFully(file, 0, header);
        }
        catch (IOException exception)
        {
            return new FileTypeResult
            {
                Status = FileTypeStatus.Unavailable,
                Detail = "The start of the file could not be read: " + exception.Message,
            };
        }

        return FileTypeDetector.Detect(header.AsSpan(0, count), length);
    }

    /// <summary>
    /// The SHA-256 of the whole file, withheld when its length or version stamp changed while it
    /// was read.
    /// </summary>
    private static HashResult Hash(
        IInspectableFile file, FileVersionStamp before, IProgress<InspectionProgress>? progress, CancellationToken cancellationToken)
    {
        progress?.Report(new InspectionProgress(InspectionStage.Hashing, 0, before.Length));
        using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[HashBufferLength];
        long offset = 0;
        bool changed;
        try
        {
            int read;
            while ((read = ReadFully(file, offset, buffer)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                sha256.AppendData(buffer, 0, read);
                offset += read;
                progress?.Report(new InspectionProgress(InspectionStage.Hashing, offset, before.Length));
            }

            changed = offset != before.Length || file.CaptureVersion() != before;
        }
        catch (IOException exception)
        {
            return new HashResult { Status = HashStatus.Unavailable, BytesHashed = offset, Detail = exception.Message };
        }

        if (changed)
        {
            return new HashResult
            {
                Status = HashStatus.FileChanged,
                BytesHashed = offset,
                Detail = "The file changed while it was read, so its hash is not reported.",
            };
        }

        return new HashResult
        {
            Status = HashStatus.Computed,
            Sha256 = Convert.ToHexStringLower(sha256.GetHashAndReset()),
            BytesHashed = offset,
        };
    }

    /// <summary>Fills the buffer from the offset unless the file ends first; reads may be short.</summary>
    private static int ReadFully(IInspectableFile file, long offset, byte[] buffer)
    {
        var count = 0;
        int read;
        while (count < buffer.Length && (read = file.Read(offset + count, buffer.AsSpan(count))) > 0)
        {
            count += read;
        }

        return count;
    }
}
