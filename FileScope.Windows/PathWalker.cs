/*
 * Opens a file the user named by walking its path from the root one component at a time, opening
 * each part relative to the folder handle already held, and returns a PathWalker.Walk that holds
 * either a read handle or a status with a reason. Open drives the walk: each PathWalker.Step walks
 * one path and either finishes with a Result or hands back a new path when it meets a link. Open
 * then starts a fresh Step on that path until no link remains or the link limit is spent. The
 * Entry for the path's final component is recorded once, by the first Step that reaches it, and is
 * passed to every later Step. This way the outcome describes what the user named even when the
 * file was reached through links.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using FileScope.Contracts;
using FileScope.Windows.Interop;
using Microsoft.Win32.SafeHandles;

namespace FileScope.Windows;

// Opening a path one component at a time.
//
// Each part of the path is opened relative to the folder handle the walk already holds, so a part
// that is replaced by a link while the walk is under way is judged by what was actually opened.
internal static class PathWalker
{
    // The most links a path may pass through before it is treated as one that cannot be resolved.
    internal const int MaximumLinks = 32;

    // Reported when what was opened by name turns out to be a link rather than the file the walk checked.
    private const string ChangedDetail =
        "The file changed while FileScope was opening it, so it was not read.";

    // Access, sharing and open options passed to CreateFile and NtOpenFile.
    private const uint ReadAttributes = 0x80;
    private const uint GenericRead = 0x80000000;
    private const uint ShareAll = 0x7;
    private const uint ShareReadDelete = 0x5;
    private const uint OpenExisting = 3;
    private const uint FlagBackupSemantics = 0x02000000;
    private const uint FlagOpenNoRecall = 0x00100000;
    private const uint OptionOpenReparsePoint = 0x00200000;
    private const uint OptionOpenForBackupIntent = 0x4000;
    private const uint OptionNonDirectoryFile = 0x40;
    private const uint OptionSequentialOnly = 0x4;

    // NTSTATUS values the walk tells apart before mapping the rest to Win32 errors.
    private const int StatusSharingViolation = unchecked((int)0xC0000043u);
    private const int StatusDeletePending = unchecked((int)0xC0000056u);
    private const int StatusFileDeleted = unchecked((int)0xC0000123u);

    // Win32 errors the walk reports in their own terms.
    private const int ErrorFileNotFound = 2;
    private const int ErrorPathNotFound = 3;
    private const int ErrorAccessDenied = 5;
    private const int ErrorSharingViolation = 32;
    private const int ErrorLockViolation = 33;
    private const int ErrorBadNetPath = 53;
    private const int ErrorNetworkAccessDenied = 0x41;
    private const int ErrorBadNetName = 67;
    private const int ErrorInvalidName = 123;
    private const int ErrorFileNameTooLong = 206;

    /// <summary>
    /// Each pass of the loop runs one Step, so attempts 0 through 32 let a path be redirected 32
    /// times, and a 33rd link falls through to the failure below. Cancellation is not returned as a
    /// Walk; it surfaces as the OperationCanceledException thrown inside Step.Run.
    /// </summary>
    internal static Walk Open(string exactPath, bool allowCloudDownload, CancellationToken cancellationToken)
    {
        string current = exactPath;
        PathWalker.Entry? entry = null;        // the entry the path names, once the walk has reached it

        for (int attempt = 0; attempt <= PathWalker.MaximumLinks; attempt++)
        {
            var step = new Step(entry);
            string? chase = step.Run(current, allowCloudDownload, cancellationToken);
            // Carrying the entry forward keeps the first description recorded, because a Step
            // records only when it was given no entry.
            entry = step.RequestedEntry;

            if (chase is null)
                return step.Result;

            current = chase;
        }

        // Reached only by a path that loops or that leads through more links than will be followed.
        return PathWalker.Fail(entry, InspectionStatus.Failed,
            "The path leads through too many links, so FileScope did not follow them.", atEntry: false);
    }

    /// <summary>
    /// Every failure carries no handle and WritersExcluded false, so Handle being null is what
    /// tells a caller that nothing may be read.
    /// </summary>
    private static PathWalker.Walk Fail(PathWalker.Entry? requested, InspectionStatus status, string detail,
        bool atEntry)
        => new PathWalker.Walk(null, false, requested, status, detail, atEntry);

    private static SafeFileHandle Reopen(SafeFileHandle handle, uint access, uint share, uint options,
        out int status)
    {
        // The name is empty, so the open is made relative to the handle itself rather than to a
        // name that could be swapped. Backup intent is always added. The returned handle may be
        // invalid on failure and is still the caller's to dispose.
        status = Ntdll.OpenRelative(handle, String.Empty, access, share,
            options | OptionOpenForBackupIntent, out SafeFileHandle reopened);

        return reopened;
    }

    // Run returns the path to walk next when one of the path's own links turns out to be
    // one, and null when the walk is over. PathWalker.Step.Result is the outcome either way.
    private sealed class Step
    {
        // Whether the path's root is on a network share, or could not be placed; links found
        // there are not followed.
        private bool _onShare;

        internal Step(PathWalker.Entry? requested)
        {
            RequestedEntry = requested;
            // _onShare starts true, so links stay refused unless the root has been opened and
            // placed on a path that is not a UNC share.
            _onShare = true;
        }

        internal Entry? RequestedEntry { get; private set; }

        internal Walk Result { get; private set; } = null!;

        internal string? Run(string path, bool allowCloudDownload, CancellationToken cancellationToken)
        {
            // Everything after the root is split on backslashes. For example, a remainder of
            // "dir\\a.txt" gives ["dir", "a.txt"], and RemoveEmptyEntries drops the empty pieces
            // that doubled or trailing backslashes would leave.
            int prefix = ReparsePoints.RootLength(path);
            string[] components = prefix > 0
                ? path[prefix..].Split('\\', StringSplitOptions.RemoveEmptyEntries)
                : Array.Empty<string>();

            // A path with no file in it - "C:\", a share, a volume GUID, a device. The whole of
            // the path is the root, and the root is not opened as a file.
            if (components.Length == 0)
                return Done(Fail(InspectionStatus.NotAFile,
                    "The path leads to a drive, share or device, not a file.", atEntry: false));

            // Only the root is opened by name. Backup semantics lets CreateFile return a handle to
            // a folder, read-attributes access asks for no data, and no-recall keeps the open from
            // fetching remote content.
            SafeFileHandle folder = Kernel32.CreateFile(path[..prefix],
                ReadAttributes, ShareAll, IntPtr.Zero,
                OpenExisting,
                FlagBackupSemantics | FlagOpenNoRecall, IntPtr.Zero);

            try
            {
                if (folder.IsInvalid)
                    return Done(FromWin32(HandleInformation.LastError(), isFolder: true));

                // A root that opens but is not a disk, such as a pipe or other device, is refused
                // before any component is opened.
                if (!HandleInformation.IsDisk(folder))
                    return Done(LeavesFileSystem(atEntry: false));

                // A share is recognised either from the path's own UNC form or from the final path
                // reported for the root handle, so a drive letter whose final path is a UNC path
                // counts as a share. A root whose final path cannot be read is treated as a share
                // too.
                _onShare = path.StartsWith(ExtendedLengthPath.UncPrefix, StringComparison.OrdinalIgnoreCase)
                    || HandleInformation.FinalPath(folder) is not { } drive
                    || drive.StartsWith(ExtendedLengthPath.UncPrefix, StringComparison.OrdinalIgnoreCase);

                for (int index = 0; index < components.Length; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    string name = components[index];
                    bool atEntry = index == components.Length - 1;
                    // Only the last component of the first path to reach it is recorded. After a
                    // link at the entry has been recorded, later Steps describe the link's target
                    // but never replace the entry, and their failures do not set
                    // FailedAtRequestedEntry.
                    bool record = atEntry && RequestedEntry is null;

                    // The reparse-point option opens the component itself even when it is a link,
                    // so its attributes and tag can be checked before anything is followed.
                    int status = Ntdll.OpenRelative(folder, name,
                        ReadAttributes,
                        ShareAll,
                        OptionOpenReparsePoint | OptionOpenForBackupIntent, out SafeFileHandle component);

                    if (status < 0)
                    {
                        component?.Dispose();
                        // A failure on any component but the last is described as a missing or
                        // denied folder, because isFolder is true for every part before the entry.
                        return Done(FromNtStatus(status, isFolder: !atEntry, atEntry: record));
                    }

                    SafeFileHandle opened = component;
                    // owned is the handle the finally below disposes; it is cleared only when this
                    // very handle becomes the folder that the next component is opened from.
                    SafeFileHandle? owned = component;

                    try
                    {
                        // Each part of the path is judged by what the handle in hand reports.
                        if (!(HandleInformation.AttributeTag(opened) is { } tag)
                            || !(HandleInformation.Basic(opened) is { } basic))
                        {
                            return Done(Fail(InspectionStatus.Failed,
                                "Windows could not report whether a part of the path is a link, so FileScope did not open it.",
                                record));
                        }

                        // The attributes come from the handle opened for this component, not from
                        // a second lookup by name.
                        var handleAttributes = (FileAttributes)tag.FileAttributes;
                        bool isReparsePoint = handleAttributes.HasFlag(FileAttributes.ReparsePoint);

                        // Only name surrogates lead somewhere else; other reparse points are opened
                        // through. A surrogate whose target cannot be read is still a link, so a
                        // missing or corrupt buffer does not make the redirect vanish - only its
                        // destination, which is read separately below.
                        bool redirectIt = isReparsePoint && WindowsFileSource.IsNameSurrogate(tag.ReparseTag);
                        ReparsePoints.LinkTarget? link = redirectIt
                            ? ReparsePoints.Read(opened)
                            : null;

                        // The link's own full path, from which where it leads is resolved.
                        string linkPath = redirectIt
                            ? System.IO.Path.Join(HandleInformation.FinalPath(folder) ?? string.Empty, name)
                            : name;

                        if (record)
                            RequestedEntry = new Entry(handleAttributes, basic,
                                HandleInformation.Standard(opened) is { } standard
                                    ? standard.EndOfFile
                                    : null,
                                isReparsePoint, link is { } linked ? ReparsePoints.Display(linkPath, linked) : null);

                        if (redirectIt)
                            return Redirect(link, linkPath, components.AsSpan(index + 1), atEntry: record);

                        if (!atEntry && !handleAttributes.HasFlag(FileAttributes.Directory))
                        {
                            // For example, in "C:\\a.txt\\b" the component a.txt is opened as a
                            // non-final part, lacks the directory attribute, and so the walk
                            // reports the path as missing.
                            return Done(Fail(InspectionStatus.NotFound,
                                "No file exists at this path (a part of it is a file, not a folder).",
                                atEntry: false));
                        }

                        if (atEntry)
                        {
                            if (handleAttributes.HasFlag(FileAttributes.Directory))
                                return Done(Fail(InspectionStatus.NotAFile,
                                    "The path names a folder, not a file.", record));

                            // Cloud state is read from the attributes of the handle the walk holds
                            // for the entry, not by naming the path again.
                            if (!allowCloudDownload && WindowsFileSource.IsOnlineOnly(handleAttributes))
                            {
                                return Done(Fail(InspectionStatus.OnlineOnly,
                                    record
                                        ? "The file is an online-only cloud file; its content is not stored on this computer."
                                        : "The path is a link to an online-only cloud file; its content is not stored on this computer.",
                                    record));
                            }

                            // An entry that is a reparse point but not a name surrogate is read by
                            // reopening the held handle. A plain file is opened again by name from
                            // the held folder, and OpenFile then checks that it is still not a
                            // link.
                            return Done(isReparsePoint
                                ? OpenContent(opened, record)
                                : OpenFile(folder, name, record));
                        }

                        // The folder's handle becomes the one the next part is opened from. A folder
                        // that is itself a reparse point is opened again through it instead.
                        SafeFileHandle kept = opened;
                        if (isReparsePoint)
                        {
                            // Because the reparse-point option is left out, this handle opens
                            // through the reparse point instead of opening it as a link.
                            kept = Reopen(opened, ReadAttributes, ShareAll, options: 0, out status);

                            if (kept.IsInvalid)
                            {
                                // An invalid reopened handle is disposed here, while the original
                                // handle is still disposed by the finally through owned.
                                kept.Dispose();
                                return Done(Fail(InspectionStatus.Failed,
                                    "A folder on the path could not be opened.", atEntry: false));
                            }
                        }
                        else
                        {
                            // The plain folder handle moves into folder, so the finally must not
                            // dispose it.
                            owned = null;
                        }

                        // The previous folder is released before it is replaced, so only one
                        // folder handle is held at a time.
                        folder.Dispose();
                        folder = kept;
                    }
                    finally
                    {
                        owned?.Dispose();
                    }
                }

                // Reached only through an empty component, which the path is never given.
                return Done(Fail(InspectionStatus.Failed, "The path could not be walked."));
            }
            finally
            {
                // Disposes whichever folder handle the loop ended on, including an invalid root
                // handle.
                folder.Dispose();
            }
        }

        // One of the path's own links is another path: chase it, with whatever was left of
        // the path appended. Returns null instead when the walk is refused - it cannot know
        // where the link leads - or when where it leads is not a file system at all, and
        // records the refusal as Result.
        private string? Redirect(ReparsePoints.LinkTarget? link, string linkPath, ReadOnlySpan<string> remaining,
            bool atEntry)
        {
            // A link stored on a server decides where the walk leads - on the server, not
            // this machine - so it is left closed rather than followed on trust.
            if (_onShare)
            {
                // Done's null return is unused here; each refusal records Result and then returns
                // null itself, which tells Open the walk is over.
                Done(Fail(InspectionStatus.Failed,
                    "The path goes through a link stored on a network share. Where it leads is decided by the server, so FileScope did not follow it.",
                    atEntry));
                return null;
            }

            if (link is not { } target)
            {
                Done(Fail(InspectionStatus.Failed,
                    "The path is a link whose destination could not be determined safely, so it was not followed.",
                    atEntry));
                return null;
            }

            uint tag = target.Tag;

            // Of the name surrogates, only these two tags are followed; any other surrogate tag is
            // refused below.
            bool aimsAtFileSystem = tag == ReparsePoints.MountPointTag
                || tag == ReparsePoints.SymbolicLinkTag;

            if (!aimsAtFileSystem)
            {
                Done(Fail(InspectionStatus.Failed,
                    "The path goes through a kind of link FileScope cannot check, so it was not followed.",
                    atEntry));
                return null;
            }

            // A link written with relative text is relative to the link's own folder, so it
            // can only be followed when that folder has a file system root.
            if (target.Relative && !WindowsFileSource.HasFileSystemRoot(linkPath))
            {
                Done(Fail(InspectionStatus.Failed,
                    "The path is a link whose destination could not be determined safely, so it was not followed.",
                    atEntry));
                return null;
            }

            // A null from Resolve means the destination is not on a drive or share, so it is
            // reported as a link that leaves the file system.
            string? resolved = ReparsePoints.Resolve(linkPath, target);
            if (resolved is null)
            {
                Done(LeavesFileSystem(atEntry));
                return null;
            }

            // A link's target is free text and can name a file's alternate data stream
            // (\\?\C:\dir\note.txt:stream). FileScope's surface is files, not their streams, so a
            // target that names one is refused rather than read as if it were the file.
            if (WindowsFileSource.NamesAlternateStream(resolved))
            {
                Done(Fail(InspectionStatus.InvalidPath,
                    "The path is a link to an alternate data stream of a file. FileScope inspects files, not their streams.",
                    atEntry));
                return null;
            }

            // For example, a resolved "D:\\target" with ["sub", "a.txt"] remaining becomes
            // "D:\\target\\sub\\a.txt".
            return remaining.IsEmpty ? resolved : System.IO.Path.Join(resolved, string.Join('\\', remaining.ToArray()));
        }

        private string? Done(Walk result)
        {
            // Every outcome is stamped with the entry as recorded at that point, even when it was
            // built before the entry was set. Returning null lets Run end with "return Done(...)".
            Result = result with { RequestedEntry = RequestedEntry };
            return null;
        }

        private PathWalker.Walk Fail(InspectionStatus status, string detail, bool atEntry = false)
            => PathWalker.Fail(RequestedEntry, status, detail, atEntry);

        private PathWalker.Walk LeavesFileSystem(bool atEntry = false)
            => Fail(InspectionStatus.NotAFile,
                atEntry
                    ? "The path is a link to a device, pipe or other system object, not a file on a drive or network share."
                    : "The path leads, through a link or junction, to a device, pipe or other system object, not a file on a drive or network share.",
                atEntry);

        private Walk OpenFile(SafeFileHandle folder, string name, bool atEntry)
        {
            // Writers are excluded first; when another program already has the file open for
            // writing, it is opened alongside them and the result says so.
            bool exclude = true;
            // The first open shares read and delete but not write, so it fails with a sharing
            // violation whenever another program has the file open for writing.
            // OptionNonDirectoryFile rejects a folder, and the reparse-point option opens a link
            // swapped in at this name as the link itself.
            int status = Ntdll.OpenRelative(folder, name,
                GenericRead, ShareReadDelete,
                OptionOpenReparsePoint | OptionNonDirectoryFile | OptionSequentialOnly, out SafeFileHandle file);

            if (status == StatusSharingViolation)
            {
                file.Dispose();
                // The retry shares everything and records that writers were not excluded. Any
                // other failure from either open is mapped below.
                exclude = false;
                status = Ntdll.OpenRelative(folder, name,
                    GenericRead,
                    ShareAll,
                    OptionOpenReparsePoint | OptionNonDirectoryFile | OptionSequentialOnly, out file);
            }

            if (status < 0)
            {
                file.Dispose();
                return FromNtStatus(status, isFolder: false, atEntry);
            }

            // The file was opened by name, so a link put in its place since the walk looked at it
            // would have been opened as the link itself; that is treated as a change.
            if (!(HandleInformation.AttributeTag(file) is { } tag)
                || ((FileAttributes)tag.FileAttributes).HasFlag(FileAttributes.ReparsePoint))
            {
                file.Dispose();
                return Fail(InspectionStatus.Failed, ChangedDetail, atEntry);
            }

            // exclude is true when the first, write-excluding open succeeded and false when only
            // the ShareAll retry did.
            return new Walk(file, exclude, RequestedEntry, InspectionStatus.Completed, null, false);
        }

        // Reading content needs a handle that can read data, so the file is opened again from
        // the handle the walk holds rather than by name.
        private Walk OpenContent(SafeFileHandle entry, bool atEntry)
        {
            // The reopen leaves out the reparse-point option, which the first open of this handle
            // already used, and uses the same sharing fallback as OpenFile.
            SafeFileHandle content = Reopen(entry, GenericRead,
                ShareReadDelete,
                OptionNonDirectoryFile | OptionSequentialOnly,
                out int status);

            bool exclude = true;

            if (status == StatusSharingViolation)
            {
                content.Dispose();
                exclude = false;
                content = Reopen(entry, GenericRead,
                    ShareAll,
                    OptionNonDirectoryFile | OptionSequentialOnly,
                    out status);
            }

            if (status < 0)
            {
                content.Dispose();
                return FromNtStatus(status, isFolder: false, atEntry);
            }

            return new Walk(content, exclude, RequestedEntry, InspectionStatus.Completed, null, false);
        }

        private Walk FromNtStatus(int status, bool isFolder, bool atEntry)
        {
            // Delete-pending and deleted files are reported as missing, not mapped to a Win32
            // error.
            if (status == StatusDeletePending || status == StatusFileDeleted)
            {
                return Fail(InspectionStatus.NotFound, "The file is being deleted.", atEntry);
            }

            // Every other status is converted to a Win32 error so that a failure from NtOpenFile
            // and one from CreateFile are worded the same way.
            return FromWin32((int)Ntdll.RtlNtStatusToDosError(status), isFolder, atEntry);
        }

        private Walk FromWin32(int error, bool isFolder, bool atEntry = false)
        {
            // what is used only by the fallback message.
            var what = isFolder ? "path" : "file";

            // For example, access denied on a folder before the entry gives AccessDenied with
            // "Windows denied access to a folder on the path". Network-path errors count as
            // missing, and any unlisted error becomes Failed carrying the system's own
            // message.
            return error switch
            {
                ErrorFileNotFound
                    or ErrorPathNotFound
                    or ErrorBadNetPath
                    or ErrorBadNetName =>
                    Fail(InspectionStatus.NotFound,
                        isFolder ? "No file exists at this path (its folder does not exist)." : "No file exists at this path.",
                        atEntry),

                ErrorAccessDenied or ErrorNetworkAccessDenied =>
                    Fail(InspectionStatus.AccessDenied,
                        isFolder
                            ? "Windows denied access to a folder on the path."
                            : "Windows denied read access to the file.",
                        atEntry),

                ErrorSharingViolation or ErrorLockViolation =>
                    Fail(InspectionStatus.InUse, "Another program has the file open exclusively, so it cannot be read.", atEntry),

                ErrorInvalidName or ErrorFileNameTooLong =>
                    Fail(InspectionStatus.InvalidPath,
                        $"The path cannot be used: {Marshal.GetPInvokeErrorMessage(error)}", atEntry),

                _ => Fail(InspectionStatus.Failed,
                    $"The {what} could not be opened: {Marshal.GetPInvokeErrorMessage(error)}", atEntry)
            };
        }
    }

    /// <summary>
    /// Size is null when the standard information could not be read. LinkTarget is set only for a
    /// name-surrogate entry whose target could be read.
    /// </summary>
    internal readonly record struct Entry(
        FileAttributes Attributes,
        FileBasicInfo Basic,
        long? Size,
        bool IsReparsePoint,
        string? LinkTarget);

    /// <summary>
    /// Handle is non-null only when Status is Completed. FailedAtRequestedEntry is true only when
    /// the failure came while opening the component being recorded as the entry.
    /// </summary>
    internal sealed record Walk(
        SafeFileHandle? Handle,
        bool WritersExcluded,
        PathWalker.Entry? RequestedEntry,
        InspectionStatus Status,
        string? Detail,
        bool FailedAtRequestedEntry);
}
