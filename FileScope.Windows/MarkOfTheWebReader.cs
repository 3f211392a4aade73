/*
 * Determines a file's Mark-of-the-Web by reading its Zone.Identifier stream and passing at most
 * 65,536 bytes of it to ZoneIdentifierParser. Read first opens the stream relative to the
 * inspected handle and decides from the NTSTATUS result. Any status it does not recognize falls
 * through to ReadByName, which opens the path plus the stream suffix instead. Both compare file
 * IDs from HandleInformation.Identity before trusting what they read, and StillTheSameFile reopens
 * the bare path to confirm that a missing stream really belongs to the inspected file. Exceptions
 * other than I/O and access errors during the read are not caught.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using FileScope.Contracts;
using FileScope.Core;
using FileScope.Core.Platform;
using FileScope.Windows.Interop;
using Microsoft.Win32.SafeHandles;

namespace FileScope.Windows;

/// <summary>
/// Locates the file's <c>Zone.Identifier</c> alternate stream and hands its bytes to the platform-neutral
/// parser - the format and interpretation live in <see cref="ZoneIdentifierParser"/>, while this class
/// owns the Windows mechanism of opening that stream by the inspected file's own handle.
/// </summary>
/// <remarks>
/// The stream is opened relative to the inspected file's handle rather than by a path, so the answer
/// belongs to the file that was opened rather than to whatever its name resolves to later. Where the
/// stream has to be opened by name, its identity is checked against the inspected file before its
/// content is read.
/// </remarks>
internal static class MarkOfTheWebReader
{
    /// <summary>The <c>Zone.Identifier</c> alternate data stream's name, written as a suffix to a file name.</summary>
    internal const string StreamSuffix = ":Zone.Identifier";

    /// <summary>ERROR_INVALID_NAME: the file system refused the stream name.</summary>
    private const int ErrorInvalidName = 123;

    /// <summary>
    /// Win32 error codes that ReadByName reads after a failed CreateFile.
    /// </summary>
    private const int ErrorFileNotFound = 2;
    private const int ErrorPathNotFound = 3;
    private const int ErrorAccessDenied = 5;

    /// <summary>
    /// NTSTATUS values compared with the result of the relative open in Read.
    /// </summary>
    private const int StatusSuccess = 0;
    private const int StatusAccessDenied = unchecked((int)0xC0000022);
    private const int StatusObjectNameNotFound = unchecked((int)0xC0000034);
    private const int StatusObjectPathNotFound = unchecked((int)0xC000003A);
    private const int StatusDeletePending = unchecked((int)0xC0000056);

    /// <summary>
    /// Access rights and CreateFile arguments used by OpenByName.
    /// </summary>
    private const uint GenericRead = 0x80000000;
    private const uint FileReadAttributes = 0x00000080;

    /// <summary>FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE.</summary>
    private const uint FileShareAll = 0x00000007;

    private const uint OpenExisting = 3;
    private const uint FileFlagOpenReparsePoint = 0x00200000;
    private const uint FileFlagOpenNoRecall = 0x00100000;

    /// <summary>The largest stream content handed to the parser; anything longer is reported as truncated.</summary>
    private const int MaximumStreamLength = ZoneIdentifierParser.MaximumBytes;

    /// <summary>
    /// Reads the <c>Zone.Identifier</c> stream of the inspected file through its own handle rather than
    /// through a name reconstructed from the scan's path.
    /// </summary>
    internal static MarkOfTheWebResult Read(
        SafeFileHandle file,
        string filePath,
        bool? supportsNamedStreams,
        string? fileSystem)
    {
        // A volume that reports no named streams cannot hold a Mark-of-the-Web.
        if (supportsNamedStreams is false)
        {
            // Only an explicit false skips the lookup; a null from a failed volume query still
            // tries to open the stream.
            return Unsupported(fileSystem);
        }

        // The relative stream handle is disposed when the using block ends, including for statuses
        // that fall through, so it is closed before ReadByName opens the stream again by name.
        var status = Ntdll.OpenRelativeStream(file, StreamSuffix, out var stream);
        using (stream)
        {
            // The file's ID is taken once and used both to check an opened stream and to recheck
            // the path when the stream is missing.
            var identity = HandleInformation.Identity(file);
            // True only for paths that start with the extended UNC prefix, compared ignoring case;
            // the share-specific checks below depend on it.
            var onShare = filePath.StartsWith(ExtendedLengthPath.UncPrefix, StringComparison.OrdinalIgnoreCase);

            switch (status)
            {
                case StatusSuccess:
                    // When both IDs are known the stream is read only if they match, and a
                    // mismatch reports the file as renamed or replaced.
                    if (identity is { } expected &&
                        HandleInformation.Identity(stream) is { } actual)
                    {
                        return actual == expected ? ReadStream(stream) : NotTheSameFile();
                    }

                    // A share that reports no file IDs cannot tie the stream to the inspected file.
                    return onShare ? NotConfirmed() : ReadStream(stream);

                // A local file's missing stream is reported as absent directly. On a share the
                // path is reopened and its ID compared, and an unknown identity there yields
                // NotTheSameFile.
                case StatusObjectNameNotFound:
                case StatusObjectPathNotFound:
                    // On a share the name may meanwhile lead to a different file; confirm it does
                    // not before reporting that the stream is absent.
                    if (!onShare || StillTheSameFile(filePath, identity))
                    {
                        return new MarkOfTheWebResult { Status = MarkOfTheWebStatus.Absent };
                    }

                    return NotTheSameFile();

                case StatusAccessDenied:
                    return Denied();

                // A pending delete ends the lookup without retrying by name.
                case StatusDeletePending:
                    return new MarkOfTheWebResult
                    {
                        Status = MarkOfTheWebStatus.Unavailable,
                        Detail = "The file was deleted while it was inspected, so its Mark-of-the-Web could not be read.",
                    };

                // Unrecognized statuses leave the switch and retry by name once the relative
                // handle has been disposed.
                default:
                    break;
            }
        }

        // Reached only from the default case of the switch.
        return ReadByName(file, filePath, fileSystem);
    }

    /// <summary>
    /// Opens the stream as a name for statuses that are not definitive. The opened object's identity
    /// is checked against the file being inspected before its content is read; an identity that is
    /// absent or different yields no answer for a different file.
    /// </summary>
    private static MarkOfTheWebResult ReadByName(SafeFileHandle file, string filePath, string? fileSystem)
    {
        // Unlike Read, a stream opened by name is read only when both IDs are known and equal; a
        // missing ID on either side is reported as a different file.
        var identity = HandleInformation.Identity(file);
        using var stream = OpenByName(filePath + StreamSuffix, GenericRead);
        if (!stream.IsInvalid)
        {
            return identity is { } expected &&
                HandleInformation.Identity(stream) is { } actual &&
                actual == expected
                    ? ReadStream(stream)
                    : NotTheSameFile();
        }

        // The error is read right after the failed open, before another native call can replace
        // it.
        var error = HandleInformation.LastError();
        // A missing stream counts as absent only if the bare path still leads to the inspected
        // file. ERROR_INVALID_NAME means the file system refused the stream name and is reported
        // as unsupported, and any other code carries the system message.
        return error switch
        {
            ErrorFileNotFound or ErrorPathNotFound => !StillTheSameFile(filePath, identity)
                ? NotTheSameFile()
                : new MarkOfTheWebResult { Status = MarkOfTheWebStatus.Absent },
            ErrorAccessDenied => Denied(),
            ErrorInvalidName => Unsupported(fileSystem),
            _ => new MarkOfTheWebResult
            {
                Status = MarkOfTheWebStatus.Unavailable,
                Detail = "The Zone.Identifier stream could not be read: " + Marshal.GetPInvokeErrorMessage(error),
            },
        };
    }

    /// <summary>
    /// Whether the path still names the file with the given file ID. An identity that could not be
    /// determined cannot be confirmed, so it never vouches for the path.
    /// </summary>
    private static bool StillTheSameFile(string filePath, FileIdInfo? identity)
    {
        // Without a known ID the path is never vouched for, so callers report the file as
        // replaced.
        if (identity is not { } expected)
        {
            return false;
        }

        // The path is opened with read-attributes access only, enough to ask for its ID without
        // reading content; an open that fails counts as a different file.
        using var current = OpenByName(filePath, FileReadAttributes);
        return !current.IsInvalid && HandleInformation.Identity(current) is { } actual && actual == expected;
    }

    /// <summary>
    /// Opens an existing path with the given access, letting others read, write and delete, without
    /// following a reparse point at its end and without recalling a cloud placeholder's content.
    /// </summary>
    private static SafeFileHandle OpenByName(string path, uint access) => Kernel32.CreateFile(
        path,
        access,
        FileShareAll,
        IntPtr.Zero,
        OpenExisting,
        FileFlagOpenReparsePoint | FileFlagOpenNoRecall,
        IntPtr.Zero);

    /// <summary>
    /// Reads up to one byte more than the parser accepts, so a longer stream is reported as truncated.
    /// </summary>
    private static MarkOfTheWebResult ReadStream(SafeFileHandle stream)
    {
        // One spare byte shows whether the stream is longer than the limit.
        var buffer = new byte[MaximumStreamLength + 1];
        var length = 0;
        try
        {
            while (length < buffer.Length)
            {
                // Each read starts at the count already gathered and fills the rest of the buffer;
                // a zero return marks the end of the stream.
                var read = RandomAccess.Read(stream, buffer.AsSpan(length), length);
                if (read == 0)
                {
                    break;
                }

                length += read;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new MarkOfTheWebResult
            {
                Status = MarkOfTheWebStatus.Unavailable,
                Detail = "The Zone.Identifier stream could not be read: " + exception.Message,
            };
        }

        // Example: a 70,000-byte stream stops after 65,537 bytes, so truncated is true and the
        // parser sees the first 65,536. A stream of exactly 65,536 bytes gets a zero read next and
        // is not marked truncated.
        var truncated = length > MaximumStreamLength;
        return ZoneIdentifierParser.Parse(buffer.AsSpan(0, Math.Min(length, MaximumStreamLength)), truncated);
    }

    private static MarkOfTheWebResult Denied() => new()
    {
        Status = MarkOfTheWebStatus.Unavailable,
        Detail = "Windows denied access to the file's Zone.Identifier stream.",
    };

    private static MarkOfTheWebResult NotConfirmed() => new()
    {
        Status = MarkOfTheWebStatus.Unavailable,
        Detail = "The share could not confirm that the Zone.Identifier stream belongs to the inspected file, so its Mark-of-the-Web is not reported.",
    };

    private static MarkOfTheWebResult NotTheSameFile() => new()
    {
        Status = MarkOfTheWebStatus.Unavailable,
        Detail = "The file was renamed or replaced while it was inspected, so its Mark-of-the-Web could not be read reliably.",
    };

    /// <summary>
    /// With no known file system name the message uses general wording instead of naming one.
    /// </summary>
    internal static MarkOfTheWebResult Unsupported(string? fileSystem) => new()
    {
        Status = MarkOfTheWebStatus.Unsupported,
        Detail = fileSystem == null
            ? "This file system does not support alternate data streams, so it cannot store a Mark-of-the-Web."
            : "The " + fileSystem + " file system does not support alternate data streams, so it cannot store a Mark-of-the-Web.",
    };
}
