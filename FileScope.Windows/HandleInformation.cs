/*
 * Wraps the Win32 queries that describe an already opened handle: timestamps, attributes, size,
 * file ID, reparse tag, device type, volume details and the resolved or long path name. Each query
 * returns null, or a default tuple, when Windows reports failure, and leaves the error code to
 * LastError, so callers decide how to treat the missing facts. IsSameFile combines Identity, Basic
 * and Standard to tell whether two handles reach the same file. ToUtc turns raw FILETIME values
 * into UTC times.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using FileScope.Windows.Interop;
using Microsoft.Win32.SafeHandles;

namespace FileScope.Windows;

internal static class HandleInformation
{
    /// <summary>
    /// Zero asks GetFinalPathNameByHandle for the normalized name with a drive-letter volume name.
    /// </summary>
    private const uint FinalPathFlags = 0;

    // FILE_INFO_BY_HANDLE_CLASS values.
    private const int FileBasicInfoClass = 0;
    private const int FileStandardInfoClass = 1;
    private const int FileAttributeTagInfoClass = 9;
    private const int FileIdInfoClass = 18;

    /// <summary>FILE_TYPE_DISK.</summary>
    private const uint FileTypeDisk = 1;

    /// <summary>FILE_NAMED_STREAMS.</summary>
    private const uint FileNamedStreams = 0x00040000;

    /// <summary>
    /// Timestamps and attributes of the opened file.
    /// </summary>
    internal static unsafe FileBasicInfo? Basic(SafeFileHandle handle)
    {
        // The struct's size is passed as the buffer length, and a failed call yields null, so
        // callers never see the unfilled out value.
        return Kernel32.GetFileBasicInfo(handle, FileBasicInfoClass, out FileBasicInfo info, (uint)sizeof(FileBasicInfo))
            ? info
            : null;
    }

    /// <summary>
    /// The size of what was opened: the directory index entry can trail the data being written.
    /// </summary>
    internal static unsafe FileStandardInfo? Standard(SafeFileHandle handle)
    {
        // EndOfFile from this query is the size that IsSameFile compares when file IDs are
        // missing.
        return Kernel32.GetFileStandardInfo(handle, FileStandardInfoClass, out FileStandardInfo info, (uint)sizeof(FileStandardInfo))
            ? info
            : null;
    }

    /// <summary>
    /// The file ID with its volume serial number.
    /// </summary>
    internal static unsafe FileIdInfo? Identity(SafeFileHandle handle)
    {
        // Used by IsSameFile and by MarkOfTheWebReader to tie a stream or a reopened path to the
        // inspected file.
        return Kernel32.GetFileIdInfo(handle, FileIdInfoClass, out FileIdInfo info, (uint)sizeof(FileIdInfo))
            ? info
            : null;
    }

    /// <summary>
    /// Whether two handles name the same file, or <c>null</c> when identity cannot be
    /// established.
    /// </summary>
    internal static bool? IsSameFile(SafeFileHandle first, SafeFileHandle second)
    {
        // File IDs are the strongest test: when both handles report one, the answer rests on them
        // alone and the metadata below is not consulted.
        if (Identity(first) is { } uniqueId &&
            Identity(second) is { } otherUniqueId)
        {
            return uniqueId == otherUniqueId;
        }

        // Without file IDs, compare timestamps, attributes and size instead. Identity is
        // returned as undetermined when these metadata queries fail too.
        if (Basic(first) is { } firstBasic &&
            Basic(second) is { } secondBasic &&
            Standard(first) is { } firstStandard &&
            Standard(second) is { } secondStandard)
        {
            // All five values must match; a single difference, such as one byte of size, makes the
            // answer false.
            return firstBasic.CreationTime == secondBasic.CreationTime &&
                firstBasic.LastWriteTime == secondBasic.LastWriteTime &&
                firstBasic.ChangeTime == secondBasic.ChangeTime &&
                firstBasic.FileAttributes == secondBasic.FileAttributes &&
                firstStandard.EndOfFile == secondStandard.EndOfFile;
        }

        return null;
    }

    /// <summary>Attributes and the reparse tag, which an attribute query does not provide.</summary>
    internal static unsafe FileAttributeTagInfo? AttributeTag(SafeFileHandle handle)
    {
        return Kernel32.GetFileAttributeTagInfo(handle, FileAttributeTagInfoClass, out FileAttributeTagInfo info, (uint)sizeof(FileAttributeTagInfo))
            ? info
            : null;
    }

    /// <summary>
    /// Whether the handle refers to a file on a disk. A character device – the console or a
    /// COM port – must not be treated as an inspectable file.
    /// </summary>
    internal static bool IsDisk(SafeFileHandle handle) =>
        Kernel32.GetFileType(handle) == FileTypeDisk;

    /// <summary>
    /// The volume's file system name – <c>null</c> where the volume does not report one – and
    /// whether the volume supports named streams.
    /// </summary>
    internal static unsafe (string? FileSystem, bool? SupportsNamedStreams) Volume(SafeFileHandle handle)
    {
        // 64 characters on the stack hold the file system name. The volume name buffer is null
        // with zero length, and the serial number and maximum component length are discarded.
        const int FileSystemNameLength = 64;
        char* fileSystem = stackalloc char[FileSystemNameLength];
        if (!Kernel32.GetVolumeInformationByHandle(
            handle, null, 0,
            out _, out _, out var flags, fileSystem, FileSystemNameLength))
        {
            // On failure both parts are null, which MarkOfTheWebReader.Read treats as unknown
            // rather than as lacking named streams.
            return default;
        }

        // The char pointer constructor reads up to the first null character, so an empty name
        // becomes null below.
        var name = new string(fileSystem);
        return (
            name.Length == 0 ? null : name,
            (flags & FileNamedStreams) != 0);
    }

    /// <summary>
    /// The name Windows resolves the handle to.
    /// </summary>
    internal static unsafe string? FinalPath(SafeFileHandle handle)
    {
        const int MaximumAttempts = 3;
        // Start at 512 characters and grow to the size Windows reports.
        uint nameLength = 512;
        // On success the call returns the name length without the terminating null. When the
        // buffer is too small it returns the needed size including that null, so a result smaller
        // than the buffer is complete.
        for (var attempt = 0; attempt < MaximumAttempts; attempt++)
        {
            char[] name = new char[(int)nameLength];
            uint reported;
            fixed (char* namePointer = name)
            {
                reported = Kernel32.GetFinalPathNameByHandle(
                    handle,
                    namePointer,
                    nameLength,
                    FinalPathFlags);
            }

            if (reported == 0)
            {
                return null;
            }

            if (reported < nameLength)
            {
                return new string(name, 0, (int)reported);
            }

            // Example: a 700-character name reports 701 on the first attempt, so the buffer grows
            // to 702 and the second call returns 700. If three attempts keep growing the buffer,
            // null is returned.
            nameLength = reported + 1;
        }

        return null;
    }

    /// <summary>
    /// The path with each 8.3 short-name component expanded to its long name.
    /// </summary>
    internal static unsafe string? LongPath(string extendedPath)
    {
        const int MaximumAttempts = 3;
        // The buffer starts 64 characters longer than the input because expanding short names
        // lengthens the path; the same grow-and-retry rule as in FinalPath applies.
        uint nameLength = (uint)(extendedPath.Length + 64);
        for (var attempt = 0; attempt < MaximumAttempts; attempt++)
        {
            char[] name = new char[(int)nameLength];
            uint reported;
            fixed (char* namePointer = name)
            {
                reported = Kernel32.GetLongPathName(extendedPath, namePointer, nameLength);
            }

            if (reported == 0)
            {
                return null;
            }

            if (reported < nameLength)
            {
                return new string(name, 0, (int)reported);
            }

            nameLength = reported + 1;
        }

        return null;
    }

    /// <summary>FILETIME 100-ns ticks to UTC, with <c>null</c> where the value is unset or absurd.</summary>
    internal static DateTimeOffset? ToUtc(long fileTime)
    {
        // Zero, negative values and values at or above the upper bound become null. Everything
        // else is read as UTC ticks since the FILETIME epoch.
        if (fileTime <= 0 || fileTime >= 2_650_467_743_999_999_999)
        {
            return null;
        }

        return new DateTimeOffset(DateTime.FromFileTimeUtc(fileTime), TimeSpan.Zero);
    }

    /// <summary>The last Win32 error reported by the .NET P/Invoke layer.</summary>
    internal static int LastError() => Marshal.GetLastPInvokeError();
}
