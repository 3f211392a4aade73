/*
 * Stand-in for FileScope.Windows' WindowsFileSource off Windows. It opens a path with
 * .NET's portable file calls, sharing reads only as Windows does, and reads metadata, bytes and
 * version stamps from the opened handle. There are no alternate data streams here, so the
 * Zone.Identifier stream stands as the sibling file "name:Zone.Identifier". Authenticode is not
 * verified: Windows' trust engine is not rebuilt.
 */
using FileScope.Contracts;
using FileScope.Core.Assessment;
using FileScope.Core.Platform;
using Microsoft.Win32.SafeHandles;

namespace FileScope.Windows;

/// <summary>Opens files for inspection with .NET's portable file calls.</summary>
internal sealed class PortableFileSource : IFileSource
{

    public FileOpenOutcome Open(string requestedPath, bool allowCloudDownload, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(requestedPath);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return FileOpenOutcome.Failed(InspectionStatus.InvalidPath, "The path cannot be used: " + exception.Message,
                new FileMetadata { Name = requestedPath });
        }

        var name = NameOf(fullPath, requestedPath);
        var metadata = new FileMetadata { Name = name, FullPath = fullPath, Extension = FileNames.ExtensionOf(name) };
        if (Directory.Exists(fullPath))
        {
            return FileOpenOutcome.Failed(InspectionStatus.NotAFile, "The path names a folder, not a file.", metadata);
        }

        try
        {
            SafeFileHandle handle;
            var writersExcluded = true;
            try
            {
                handle = File.OpenHandle(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (IOException exception) when (IsSharingViolation(exception))
            {
                // Another program has the file open for writing: read it alongside that program.
                handle = File.OpenHandle(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                writersExcluded = false;
            }

            return FileOpenOutcome.Opened(new PortableFile(handle, fullPath, writersExcluded));
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return FileOpenOutcome.Failed(InspectionStatus.NotFound, "No file exists at this path.", metadata);
        }
        catch (UnauthorizedAccessException exception)
        {
            return FileOpenOutcome.Failed(InspectionStatus.AccessDenied, "Access to the file was denied: " + exception.Message, metadata);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return FileOpenOutcome.Failed(InspectionStatus.InvalidPath, "The path cannot be used: " + exception.Message, metadata);
        }
        catch (IOException exception)
        {
            return FileOpenOutcome.Failed(InspectionStatus.Failed, "The file could not be opened: " + exception.Message, metadata);
        }
    }

    /// <summary>
    /// How .NET reports a sharing violation off Windows: the error number of a refused file lock,
    /// EWOULDBLOCK (11 on Linux, 35 on macOS).
    /// </summary>
    private static bool IsSharingViolation(IOException exception) => exception.HResult is 11 or 35;

    /// <summary>The last part of the full path, or the path as given when it has none.</summary>
    private static string NameOf(string fullPath, string requestedPath)
        => Path.GetFileName(fullPath) is { Length: > 0 } name ? name : requestedPath;

    /// <summary>One opened file; every read and stamp comes from its handle.</summary>
    private sealed class PortableFile : IInspectableFile
    {
        private readonly SafeFileHandle _handle;
        private readonly string _fullPath;

        internal PortableFile(SafeFileHandle handle, string fullPath, bool writersExcluded)
        {
            _handle = handle;
            _fullPath = fullPath;
            WritersExcluded = writersExcluded;
            var name = NameOf(fullPath, fullPath);
            Metadata = new FileMetadata
            {
                Name = name,
                FullPath = fullPath,
                Extension = FileNames.ExtensionOf(name),
                SizeBytes = RandomAccess.GetLength(handle),
                CreatedUtc = File.GetCreationTimeUtc(handle),
                LastModifiedUtc = File.GetLastWriteTimeUtc(handle),
                LastAccessedUtc = File.GetLastAccessTimeUtc(handle),
                Attributes = File.GetAttributes(handle),
                LinkTarget = new FileInfo(fullPath).LinkTarget,
                FileSystem = FileSystemOf(fullPath),
            };
        }

        public FileMetadata Metadata { get; }

        public bool WritersExcluded { get; }

        public int Read(long offset, Span<byte> buffer) => RandomAccess.Read(_handle, buffer, offset);

        public FileVersionStamp CaptureVersion()
            => new(RandomAccess.GetLength(_handle), File.GetLastWriteTimeUtc(_handle), null);

        public SignatureResult VerifySignature(CancellationToken cancellationToken) => new()
        {
            Status = SignatureStatus.NotChecked,
            Detail = "Authenticode signatures are verified only on Windows.",
        };

        public MarkOfTheWebResult ReadMarkOfTheWeb(CancellationToken cancellationToken)
        {
            var stream = _fullPath + ":Zone.Identifier";
            if (!File.Exists(stream))
            {
                return new MarkOfTheWebResult { Status = MarkOfTheWebStatus.Absent };
            }

            try
            {
                using var reader = File.OpenRead(stream);
                // One byte past the limit tells a stream that was cut from one that fits exactly.
                var content = new byte[ZoneIdentifierParser.MaximumBytes + 1];
                var count = reader.ReadAtLeast(content, content.Length, throwOnEndOfStream: false);
                var truncated = count > ZoneIdentifierParser.MaximumBytes;
                return ZoneIdentifierParser.Parse(content.AsSpan(0, Math.Min(count, ZoneIdentifierParser.MaximumBytes)), truncated);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return new MarkOfTheWebResult
                {
                    Status = MarkOfTheWebStatus.Unavailable,
                    Detail = "The Zone.Identifier stream could not be read: " + exception.Message,
                };
            }
        }

        public void Dispose() => _handle.Dispose();

        /// <summary>The file system holding the path, such as ext4; null when it cannot be told.</summary>
        private static string? FileSystemOf(string fullPath)
        {
            try
            {
                return new DriveInfo(fullPath).DriveFormat;
            }
            catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
