/*
 * Turns a requested path into either a held, open file for Core or a failure outcome carrying as
 * much metadata as is known. Open first builds an identity from the path text, converts it to
 * extended-length form and refuses device, stream and root paths by string checks alone; only then
 * does PathWalker open the entry. Describe reads size, times, attributes, link count, file system
 * and final path from the returned handle. Ownership of that handle passes to
 * WindowsInspectableFile when one is created, which then serves offset reads, version stamps, the
 * signature check through a second open by the final path, and the download-origin mark.
 */
using System.ComponentModel;
using System.IO;
using FileScope.Contracts;
using FileScope.Core.Assessment;
using FileScope.Core.Platform;
using FileScope.Windows.Interop;
using Microsoft.Win32.SafeHandles;

namespace FileScope.Windows;

/// <summary>
/// The real file source on Windows. Every fact about the file (size, times,
/// attributes, link count, file system, final path) is read here from the handle that was opened and handed
/// to Core, so Core never performs filesystem I/O and every outcome stays testable against a fake source.
///
/// - Paths are turned into extended-length (\\?\) form and walked by PathWalker, which reports the
///   requested entry, its reparse data and the opened handle.
/// - Paths that name a device, pipe, drive or share root, or an alternate data stream, are refused before
///   anything is opened.
/// - Online-only cloud files are refused unless a cloud download was allowed.
/// - Failures the OS reports map to an outcome rather than a crash or guessed metadata.
/// - All reads are offset-based, so nothing here consults a current directory or a file pointer.
/// </summary>
public sealed class WindowsFileSource : IFileSource
{
    // Not among the members of FileAttributes: they mark a cloud file whose contents are not on
    // this computer.
    const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;
    /// <summary>
    /// Together with the offline attribute these two bits are what IsOnlineOnly tests.
    /// </summary>
    const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;

    public FileOpenOutcome Open(string requestedPath, bool allowCloudDownload, CancellationToken cancellationToken)
    {
        // Blank or null paths throw instead of becoming an outcome; cancellation is honoured
        // before any work and again just before the walk.
        ArgumentException.ThrowIfNullOrWhiteSpace(requestedPath);
        cancellationToken.ThrowIfCancellationRequested();

        // The first identity comes from the text alone, so even a path that cannot be converted is
        // reported by name; a path ending in a separator has no file name, so the whole requested
        // text is used as the name.
        var name = Path.GetFileName(requestedPath);
        var identity = new FileMetadata
        {
            Name = name.Length > 0 ? name : requestedPath,
            Extension = FileNames.ExtensionOf(name),
        };

        string extendedPath;
        try
        {
            // Only the listed exception types become InvalidPath; any other exception from the
            // conversion propagates to the caller.
            extendedPath = ExtendedLengthPath.ForAnySpelling(requestedPath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or IOException)
        {
            return FileOpenOutcome.Failed(InspectionStatus.InvalidPath, $"The path cannot be used: {ex.Message}", identity);
        }

        identity = identity with
        {
            FullPath = ExtendedLengthPath.ForDisplay(extendedPath),
            IsNetworkPath = IsNetworkPath(extendedPath),
        };

        // These three string checks run before anything is opened and in this order: a non-file
        // namespace is NotAFile, a colon after the root is InvalidPath, and a bare root or
        // trailing separator is NotAFile.
        if (!HasFileSystemRoot(extendedPath))
        {
            return FileOpenOutcome.Failed(InspectionStatus.NotAFile,
                "The path names a device, pipe or other system object, not a file on a drive or network share.",
                identity);
        }
        if (NamesAlternateStream(extendedPath))
        {
            // The path names a stream of a file: opening one lets it be
            // read, recorded and reported as if it were the file itself.
            return FileOpenOutcome.Failed(InspectionStatus.InvalidPath,
                "The path names an alternate data stream (it contains a colon after the drive). FileScope inspects "
                + "files, not their streams.", identity);
        }
        if (!NamesAFile(extendedPath))
        {
            // Drive and share roots have no file name behind them.
            return FileOpenOutcome.Failed(InspectionStatus.NotAFile,
                "The path names a drive, share or device, not a file.", identity);
        }

        cancellationToken.ThrowIfCancellationRequested();

        var route = PathWalker.Open(extendedPath, allowCloudDownload, cancellationToken);
        // The entry's long name and link facts are recorded whenever the walk reached the
        // requested entry, even if it then returned no handle.
        if (route.RequestedEntry is { } requestedEntry)
        {
            identity = WithLongName(identity, extendedPath) with
            {
                IsReparsePoint = requestedEntry.IsReparsePoint,
                LinkTarget = requestedEntry.LinkTarget,
            };
        }
        if (route.Handle is not { } opened)
        {
            // An online-only entry that was not opened is still reported with what the walk learnt about
            // it: its size, times and attributes.
            var reported = route.Status is InspectionStatus.OnlineOnly
                && route.FailedAtRequestedEntry
                && route.RequestedEntry is { } failedEntry
                    ? WithEntryInformation(identity, failedEntry)
                    : identity;
            // Any other failure keeps only the identity gathered so far; a missing detail gets a
            // generic message.
            return FileOpenOutcome.Failed(
                route.Status,
                route.Detail ?? "The file could not be opened.",
                reported);
        }

        // The handle passes to the inspectable file only when one is made; otherwise it is closed here.
        SafeFileHandle? handleForCore = opened;
        // Example of the ownership rule: a folder makes Describe return a failure with no File, so
        // the finally block closes the handle; a success clears handleForCore and the handle lives
        // on in the returned file; an exception from Describe also closes it.
        try
        {
            var outcome = Describe(opened, extendedPath, route.WritersExcluded, allowCloudDownload, identity);
            if (outcome.File is not null)
            {
                handleForCore = null;
            }
            return outcome;
        }
        finally
        {
            handleForCore?.Dispose();
        }
    }

    /// <summary>
    /// True when a reparse tag is a name surrogate (MS-FSCC 2.1.2.1): the entry is one name for a target
    /// stored elsewhere.
    /// </summary>
    internal static bool IsNameSurrogate(uint reparseTag) => (reparseTag & 0x20000000) != 0;

    /// <summary>
    /// Reads the metadata of an already-open handle and hands the held file to Core. A missing timestamp or
    /// size stays absent; a device, a pipe or a folder is refused, and so is an online-only cloud file unless
    /// <paramref name="allowCloudDownload"/> is set (<see cref="InspectionStatus.OnlineOnly"/>).
    /// </summary>
    FileOpenOutcome Describe(SafeFileHandle handle, string exactPath, bool writersExcluded,
        bool allowCloudDownload, FileMetadata metadata)
    {
        // Refusals happen in this order: non-disk handle, unknown attributes without permission to
        // download, folder, then online-only attributes; each failure carries the metadata
        // gathered so far.
        if (!HandleInformation.IsDisk(handle))
        {
            return FileOpenOutcome.Failed(InspectionStatus.NotAFile,
                "The path names a device or pipe, not a file.", metadata);
        }

        // Without the attributes FileScope cannot tell whether reading would download the file from the
        // cloud, so unless a download is allowed the file is refused.
        var basic = HandleInformation.Basic(handle);
        // When a download is allowed, missing attributes do not stop the open; the times and
        // attributes simply stay null below.
        if (basic is null && !allowCloudDownload)
        {
            return FileOpenOutcome.Failed(InspectionStatus.Failed,
                $"Windows could not report the file's attributes, so FileScope cannot tell whether reading it "
                + $"would download it from the cloud.",
                metadata);
        }

        // A folder is not a file.
        var standard = HandleInformation.Standard(handle);
        // A folder is recognised by a nonzero Directory value; when the standard information
        // cannot be read at all, size and link count stay absent.
        if (standard is { Directory: not 0 })
        {
            return FileOpenOutcome.Failed(InspectionStatus.NotAFile, "The path names a folder, not a file.", metadata);
        }

        // Volume supplies the file system name for the metadata and whether named streams are
        // supported, which is kept for the mark reader.
        var (fileSystem, supportsNamedStreams) = HandleInformation.Volume(handle);
        metadata = metadata with
        {
            SizeBytes = standard?.EndOfFile,
            CreatedUtc = basic is { } createdInfo ? HandleInformation.ToUtc(createdInfo.CreationTime) : null,
            LastModifiedUtc = basic is { } writtenInfo ? HandleInformation.ToUtc(writtenInfo.LastWriteTime) : null,
            LastAccessedUtc = basic is { } accessedInfo ? HandleInformation.ToUtc(accessedInfo.LastAccessTime) : null,
            MetadataChangedUtc = basic is { } changedInfo ? HandleInformation.ToUtc(changedInfo.ChangeTime) : null,
            Attributes = basic is { } attributesInfo ? (FileAttributes)attributesInfo.FileAttributes : null,
            // Absent when Windows could not report it: unknown is not zero.
            HardLinkCount = standard is { } linkInfo ? (int)Math.Min(linkInfo.NumberOfLinks, int.MaxValue) : null,
            FileSystem = fileSystem,
        };
        // Checked only after the metadata is filled in, so a refused online-only file is still
        // reported with its size, times and attributes.
        if (!allowCloudDownload && metadata.Attributes is { } attributes && IsOnlineOnly(attributes))
        {
            return FileOpenOutcome.Failed(InspectionStatus.OnlineOnly,
                "The file is an online-only cloud file; its content is not stored on this computer.",
                metadata);
        }

        // The file behind the final path name, as the system reports it with the prefix (the open's
        // own normalization may differ from the requested name); nothing is inferred from content.
        var finalPath = HandleInformation.FinalPath(handle) ?? exactPath;

        // The name the opened file has may differ from the spelling requested; a link keeps the requested
        // spelling.
        if (metadata.IsReparsePoint is not true && Path.GetFileName(finalPath) is { Length: > 0 } opened
            && !string.Equals(opened, metadata.Name, StringComparison.Ordinal))
        {
            // Example: a request for report.TXT whose final path ends in Report.txt renames the
            // entry to Report.txt with its extension recomputed; the comparison is ordinal, so a
            // case difference alone is enough.
            metadata = metadata with { Name = opened, Extension = FileNames.ExtensionOf(opened) };
        }

        // The final path can only turn the network flag on, for example when the open ended up on
        // a share; it never clears a value set earlier.
        if (finalPath.StartsWith(ExtendedLengthPath.UncPrefix, StringComparison.OrdinalIgnoreCase))
        {
            metadata = metadata with { IsNetworkPath = true };
        }

        // From here the handle belongs to the returned file.
        return FileOpenOutcome.Opened(new WindowsInspectableFile(handle, metadata, writersExcluded, finalPath, supportsNamedStreams));
    }

    /// <summary>
    /// Used only for an online-only entry that failed to open: the walk's own size, times and
    /// attributes fill the gaps that no handle could.
    /// </summary>
    static FileMetadata WithEntryInformation(FileMetadata metadata, PathWalker.Entry entry) => metadata with
    {
        SizeBytes = entry.Size,
        CreatedUtc = HandleInformation.ToUtc(entry.Basic.CreationTime),
        LastModifiedUtc = HandleInformation.ToUtc(entry.Basic.LastWriteTime),
        LastAccessedUtc = HandleInformation.ToUtc(entry.Basic.LastAccessTime),
        MetadataChangedUtc = HandleInformation.ToUtc(entry.Basic.ChangeTime),
        Attributes = entry.Attributes,
    };

    // The long form of a path that was requested with short (8.3) names, when Windows reports one.
    static FileMetadata WithLongName(FileMetadata metadata, string exactPath)
    {
        // Example: a request through C:\PROGRA~1\app.exe whose long form is C:\Program
        // Files\app.exe keeps the name app.exe but gets the long spelling as its displayed full
        // path.
        var longPath = HandleInformation.LongPath(exactPath);
        if (longPath is null || string.Equals(longPath, exactPath, StringComparison.Ordinal))
        {
            return metadata;
        }

        var name = Path.GetFileName(longPath);
        return name.Length == 0 ? metadata : metadata with
        {
            Name = name,
            Extension = FileNames.ExtensionOf(name),
            FullPath = ExtendedLengthPath.ForDisplay(longPath),
        };
    }

    /// <summary>
    /// Accepts only three extended-length forms: a drive letter followed by colon and separator, a
    /// Volume{...} name followed by a separator, and a UNC server and share; everything else,
    /// including a bare C: with no separator, is refused.
    /// </summary>
    internal static bool HasFileSystemRoot(string extendedPath)
    {
        const string prefix = ExtendedLengthPath.Prefix;
        if (!extendedPath.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        var after = extendedPath.AsSpan(prefix.Length);
        if (after is [var drive, ':', '\\', ..] && char.IsAsciiLetter(drive))
        {
            return true;
        }

        // Volume{guid}\... : a volume named by its GUID (MS-FSCC 2.1.5.1).
        if (after.StartsWith(@"Volume{", StringComparison.OrdinalIgnoreCase))
        {
            var close = after.IndexOf('}');
            // Example: Volume{x}\file passes, while Volume{x} with nothing after the brace, or
            // with a character other than a separator after it, fails.
            return close > 0 && close + 1 < after.Length && after[close + 1] == '\\';
        }

        // \\?\UNC\server\share\... : server and share must be named, and the share must not be a pipe,
        // mailslot or IPC$ device.
        if (after.StartsWith(@"UNC\", StringComparison.OrdinalIgnoreCase))
        {
            var namespacePart = after[4..];
            var nameEnd = namespacePart.IndexOf('\\');
            if (nameEnd <= 0 || namespacePart[0] == ';')
            {
                return false;
            }

            // After the server: the share name, with trailing periods and spaces dropped.
            var afterServer = namespacePart[(nameEnd + 1)..];
            var shareEnd = afterServer.IndexOf('\\');
            // Trimming first means spellings such as pipe. or IPC$ followed by spaces are refused
            // like the bare names; a share with no separator after it is still checked.
            var share = (shareEnd < 0 ? afterServer : afterServer[..shareEnd]).TrimEnd(['.', ' ']);
            return share.Length > 0
                && !share.Equals("pipe", StringComparison.OrdinalIgnoreCase)
                && !share.Equals("mailslot", StringComparison.OrdinalIgnoreCase)
                && !share.Equals("IPC$", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// FILE_ATTRIBUTE_OFFLINE or either recall attribute: the attributes that mark a cloud file as not local.
    /// </summary>
    internal static bool IsOnlineOnly(FileAttributes attributes)
        => (attributes & (RecallOnOpen | RecallOnDataAccess | FileAttributes.Offline)) != 0;

    /// <summary>
    /// The part of an extended-length path after its prefix (and after a drive), with the number of
    /// non-empty segments it needs to name a file.
    /// </summary>
    static ReadOnlySpan<char> AfterRoot(string extendedPath, out int requiredSegments)
    {
        var after = extendedPath.AsSpan(ExtendedLengthPath.Prefix.Length);
        // A share path needs server, share and a name; a drive path one name; a volume GUID path
        // the volume and a name.
        if (after.StartsWith(@"UNC\", StringComparison.OrdinalIgnoreCase))
        {
            requiredSegments = 3;
            return after[4..];
        }
        // For a drive path the C: is dropped and leading separators trimmed, so \\?\C:\dir\f
        // leaves dir\f; the volume case keeps the Volume{...} segment, which is why it needs two
        // segments.
        if (after is [var drive, ':', ..] && char.IsAsciiLetter(drive))
        {
            requiredSegments = 1;
            return after[2..].TrimStart('\\');
        }
        requiredSegments = 2;
        return after;
    }

    /// <summary>
    /// True when a colon follows the drive or share: the path names a stream of a file
    /// (<see cref="AfterRoot"/>).
    /// </summary>
    internal static bool NamesAlternateStream(string extendedPath)
        => AfterRoot(extendedPath, out _).Contains(':');

    static bool NamesAFile(string extendedPath)
    {
        // Example: \\?\UNC\srv\share needs three segments and has two, so it is not a file;
        // \\?\C:\a has one and needs one, so it is.
        var after = AfterRoot(extendedPath, out var minimumSegments);

        // A trailing separator names a folder, not a file.
        if (after.IsEmpty || after[^1] == '\\')
        {
            return false;
        }

        var segments = 0;
        // Empty pieces from doubled separators are not counted, so a\\b still counts as two
        // segments.
        foreach (var segment in after.Split('\\'))
        {
            if (!after[segment].IsEmpty)
            {
                segments++;
            }
        }

        return segments >= minimumSegments;
    }

    /// <summary>
    /// Three answers: true for UNC paths, the drive type's answer for drive-letter paths, and null
    /// for volume GUID paths or when the drive cannot be queried.
    /// </summary>
    static bool? IsNetworkPath(string extendedPath)
    {
        const string prefix = ExtendedLengthPath.Prefix;
        if (extendedPath.StartsWith(prefix + @"UNC\", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // A length of at least 6 guarantees the characters at indices 4 and 5 exist before they
        // are read.
        if (extendedPath.Length >= 6 && char.IsAsciiLetter(extendedPath[prefix.Length]) && extendedPath[prefix.Length + 1] == ':')
        {
            // A mapped network drive is a network path; a drive query failure means "unknown", not "local".
            try
            {
                return new DriveInfo(extendedPath[prefix.Length].ToString()).DriveType == DriveType.Network;
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
        return null;
    }
}

/// <summary>
/// Windows implementation of a held file. Reads go to the held handle at an
/// explicit offset; the signature check reopens the file by its final path and goes ahead only when that
/// name still leads to the held file.
/// </summary>
internal sealed class WindowsInspectableFile : IInspectableFile, IDisposable
{
    // GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, OPEN_EXISTING and
    // FILE_FLAG_OPEN_REPARSE_POINT | FILE_FLAG_OPEN_NO_RECALL for the signature probe.
    const uint GenericRead = 0x80000000;
    const uint ShareReadWrite = 0x00000003;
    const uint OpenExisting = 3;
    const uint OpenReparsePointNoRecall = 0x00200000 | 0x00100000;

    /// <summary>
    /// Owned by this object once constructed: every read, stamp, identity comparison and mark read
    /// goes through it, and Dispose closes it.
    /// </summary>
    readonly SafeFileHandle _handle;

    // The final path the open reported, with the prefix the system uses, for the name-level probes.
    readonly string _finalPath;

    // What the opened volume says about named streams, captured at open; absent when undetermined.
    readonly bool? _supportsNamedStreams;

    internal WindowsInspectableFile(SafeFileHandle handle, FileMetadata metadata, bool writersExcluded,
        string finalPath, bool? supportsNamedStreams)
    {
        _handle = handle;
        _finalPath = finalPath;
        _supportsNamedStreams = supportsNamedStreams;
        Metadata = metadata;
        WritersExcluded = writersExcluded;
    }

    public FileMetadata Metadata { get; }

    public bool WritersExcluded { get; }

    /// <summary>
    /// Returns the number of bytes read, which is 0 at or past the end of the file.
    /// </summary>
    public int Read(long offset, Span<byte> buffer) => RandomAccess.Read(_handle, buffer, offset);

    /// <summary>
    /// The file's size, last write time and change time as the held handle reports them now.
    /// </summary>
    public FileVersionStamp CaptureVersion()
    {
        // Unlike Describe, which leaves missing values absent, a failed query here throws an
        // IOException carrying the last Win32 error, so a stamp never holds made-up values.
        var basic = HandleInformation.Basic(_handle);
        if (basic is null)
        {
            throw LastErrorAsIOException("read the file's times");
        }

        var standard = HandleInformation.Standard(_handle);
        if (standard is null)
        {
            throw LastErrorAsIOException("read the file's size");
        }

        return new FileVersionStamp(standard.Value.EndOfFile, HandleInformation.ToUtc(basic.Value.LastWriteTime),
            HandleInformation.ToUtc(basic.Value.ChangeTime));
    }

    /// <summary>
    /// Opens the recorded final path a second time and checks the signature only if that name still leads
    /// to the held file: an identity mismatch means the name now resolves elsewhere.
    /// </summary>
    public SignatureResult VerifySignature(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The probe uses the same no-recall and link-not-followed flags, shares reading and
        // writing but not deletion, and is closed when the method returns.
        using var probe = Kernel32.CreateFile(_finalPath, GenericRead, ShareReadWrite,
            nint.Zero, OpenExisting, OpenReparsePointNoRecall, nint.Zero);
        if (probe.IsInvalid)
        {
            return NameNotHeld(HandleInformation.LastError());
        }

        // A rename away and an unrelated file appearing at the same final path both mean the name no
        // longer leads to the held file.
        if (HandleInformation.IsSameFile(_handle, probe) is not true)
        {
            // IsSameFile returning null, meaning it could not tell, is treated like a mismatch.
            return NameLeadsElsewhere();
        }

        // The end of file as the held handle reports it now, else the size recorded at open, else -1.
        var eof = HandleInformation.Standard(_handle)?.EndOfFile ?? Metadata.SizeBytes ?? -1L;
        // The held handle, not the probe, is what the verifier reads; the probe only shows that
        // the name still reaches it.
        return AuthenticodeVerifier.Verify(_handle, _finalPath, eof);
    }

    /// <summary>
    /// Error codes 2 and 3 get the renamed-or-deleted text and 32 and 33 the another-program text;
    /// any other code is described by its system message.
    /// </summary>
    internal static SignatureResult NameNotHeld(int error) => new()
    {
        Status = SignatureStatus.Inaccessible,
        Detail = error is 2 or 3
            ? "The file was renamed or deleted while it was inspected, so its signature could not be checked reliably."
            : error is 32 or 33
                ? "Another program has the file open in a way that lets it rename or delete the file, so its "
                    + "signature could not be checked reliably."
                : $"FileScope could not keep the file's name in place while checking its signature: "
                    + new Win32Exception(error).Message,
    };

    // The file under one name is not the file that was opened.
    internal static SignatureResult NameLeadsElsewhere() => new()
    {
        Status = SignatureStatus.Inaccessible,
        Detail = "The file was renamed, deleted or replaced while it was inspected: its name now leads to a "
            + "different file, so its signature could not be checked reliably.",
    };

    public MarkOfTheWebResult ReadMarkOfTheWeb(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return MarkOfTheWebReader.Read(_handle, _finalPath, _supportsNamedStreams, Metadata.FileSystem);
    }

    public void Dispose()
    {
        _handle.Dispose();
    }

    /// <summary>
    /// The parameterless Win32Exception takes the calling thread's last Win32 error, so this must
    /// be built right after the failing query; its HResult becomes the IOException's.
    /// </summary>
    static IOException LastErrorAsIOException(string action)
    {
        var error = new Win32Exception();
        return new IOException($"Windows could not {action}: {error.Message}", error.HResult);
    }
}
