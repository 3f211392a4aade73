/*
 * The ntdll calls the Windows layer makes: NtOpenFile, wrapped so that a name is always opened
 * relative to a handle already held (an empty name reopens what that handle refers to, a stream
 * suffix opens one of the file's streams), and RtlNtStatusToDosError, which turns a failure's
 * NTSTATUS into the Win32 error that CreateFile would have reported. Every handle these opens
 * return is synchronous, because WinVerifyTrust, the catalog hash and DeviceIoControl use it so.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FileScope.Windows.Interop;

/// <summary>
/// The ntdll.dll calls that FileScope.Windows makes, as the native API documentation declares them.
/// </summary>
internal static unsafe partial class Ntdll
{
    private const string Library = "ntdll.dll";

    /// <summary>SYNCHRONIZE: lets the I/O manager wait on the handle, as synchronous I/O needs.</summary>
    private const uint Synchronize = 0x00100000;

    /// <summary>FILE_SYNCHRONOUS_IO_NONALERT: every I/O on the handle completes before the call returns.</summary>
    private const uint FileSynchronousIoNonAlert = 0x00000020;

    /// <summary>OBJ_CASE_INSENSITIVE: names compare without case, as Win32 opens do.</summary>
    private const uint ObjCaseInsensitive = 0x00000040;

    /// <summary>
    /// GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE, and
    /// FILE_OPEN_REPARSE_POINT | FILE_OPEN_NO_RECALL for the stream open, as the open by name uses.
    /// </summary>
    private const uint GenericRead = 0x80000000;
    private const uint ShareAll = 0x00000007;
    private const uint OptionOpenReparsePointNoRecall = 0x00200000 | 0x00400000;

    /// <summary>
    /// Opens <paramref name="name"/> relative to <paramref name="root"/> and returns the NTSTATUS.
    /// The handle is always set and is invalid when the status is a failure; it is the caller's
    /// to dispose either way.
    /// </summary>
    internal static int OpenRelative(SafeFileHandle root, string name, uint access, uint share, uint options,
        out SafeFileHandle handle)
    {
        // The root handle is kept referenced for the call, so a Dispose elsewhere cannot close it
        // while Windows resolves the name against it.
        var referenced = false;
        try
        {
            root.DangerousAddRef(ref referenced);
            fixed (char* characters = name)
            {
                var objectName = new UnicodeString
                {
                    Length = (ushort)(name.Length * sizeof(char)),
                    MaximumLength = (ushort)(name.Length * sizeof(char)),
                    Buffer = characters,
                };
                var attributes = new ObjectAttributes
                {
                    Length = (uint)sizeof(ObjectAttributes),
                    RootDirectory = root.DangerousGetHandle(),
                    ObjectName = &objectName,
                    Attributes = ObjCaseInsensitive,
                };

                return NtOpenFile(out handle, access | Synchronize, &attributes, out _, share,
                    options | FileSynchronousIoNonAlert);
            }
        }
        finally
        {
            if (referenced)
            {
                root.DangerousRelease();
            }
        }
    }

    /// <summary>
    /// Opens the stream <paramref name="streamSuffix"/> (":name") of the file held by
    /// <paramref name="file"/> for reading, and returns the NTSTATUS as <see cref="OpenRelative"/> does.
    /// </summary>
    internal static int OpenRelativeStream(SafeFileHandle file, string streamSuffix, out SafeFileHandle stream)
        => OpenRelative(file, streamSuffix, GenericRead, ShareAll, OptionOpenReparsePointNoRecall, out stream);

    /// <summary>RtlNtStatusToDosError: the Win32 error code for an NTSTATUS.</summary>
    [LibraryImport(Library)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static partial uint RtlNtStatusToDosError(int status);

    /// <summary>NtOpenFile: opens an existing file, folder or stream; a handle is set only on success.</summary>
    [LibraryImport(Library)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial int NtOpenFile(out SafeFileHandle fileHandle, uint desiredAccess,
        ObjectAttributes* objectAttributes, out IoStatusBlock ioStatusBlock, uint shareAccess, uint openOptions);

    /// <summary>UNICODE_STRING: a counted UTF-16 string; the lengths are in bytes.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct UnicodeString
    {
        public ushort Length;
        public ushort MaximumLength;
        public char* Buffer;
    }

    /// <summary>OBJECT_ATTRIBUTES: the name to open and the handle it is relative to.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ObjectAttributes
    {
        public uint Length;
        public nint RootDirectory;
        public UnicodeString* ObjectName;
        public uint Attributes;
        public nint SecurityDescriptor;
        public nint SecurityQualityOfService;
    }

    /// <summary>IO_STATUS_BLOCK: the final status (or a pointer, in the union) and the request's information.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IoStatusBlock
    {
        public nint Status;
        public nint Information;
    }
}
