/*
 * The kernel32 functions the Windows layer calls: opening a path by name, the typed queries of
 * GetFileInformationByHandleEx, the file type, volume details, the final and long path names,
 * reading reparse data and restricting library loading to System32. Each is imported by the
 * source generator from System32 only, with UTF-16 strings; the imports after which a caller reads
 * the last error set it.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FileScope.Windows.Interop;

/// <summary>
/// The kernel32.dll functions that FileScope.Windows calls, as the Win32 documentation declares them.
/// </summary>
internal static unsafe partial class Kernel32
{
    private const string Library = "kernel32.dll";

    /// <summary>CreateFileW: opens a file, folder or device by name; invalid on failure.</summary>
    [LibraryImport(Library, EntryPoint = "CreateFileW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static partial SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode,
        nint securityAttributes, uint creationDisposition, uint flagsAndAttributes, nint templateFile);

    /// <summary>GetFileInformationByHandleEx with FileBasicInfo: times and attributes.</summary>
    [LibraryImport(Library, EntryPoint = "GetFileInformationByHandleEx", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetFileBasicInfo(SafeFileHandle file, int infoClass, out FileBasicInfo info, uint size);

    /// <summary>GetFileInformationByHandleEx with FileStandardInfo: sizes, link count, folder flag.</summary>
    [LibraryImport(Library, EntryPoint = "GetFileInformationByHandleEx", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetFileStandardInfo(SafeFileHandle file, int infoClass, out FileStandardInfo info, uint size);

    /// <summary>GetFileInformationByHandleEx with FileAttributeTagInfo: attributes and reparse tag.</summary>
    [LibraryImport(Library, EntryPoint = "GetFileInformationByHandleEx", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetFileAttributeTagInfo(SafeFileHandle file, int infoClass, out FileAttributeTagInfo info, uint size);

    /// <summary>GetFileInformationByHandleEx with FileIdInfo: volume serial number and 128-bit file ID.</summary>
    [LibraryImport(Library, EntryPoint = "GetFileInformationByHandleEx", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetFileIdInfo(SafeFileHandle file, int infoClass, out FileIdInfo info, uint size);

    /// <summary>GetFileType: FILE_TYPE_DISK, FILE_TYPE_CHAR, FILE_TYPE_PIPE or FILE_TYPE_UNKNOWN.</summary>
    [LibraryImport(Library)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static partial uint GetFileType(SafeFileHandle file);

    /// <summary>GetVolumeInformationByHandleW: the volume's name, serial number, flags and file system name.</summary>
    [LibraryImport(Library, EntryPoint = "GetVolumeInformationByHandleW")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetVolumeInformationByHandle(SafeFileHandle file, char* volumeNameBuffer,
        uint volumeNameSize, out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
        char* fileSystemNameBuffer, uint fileSystemNameSize);

    /// <summary>
    /// GetFinalPathNameByHandleW: the path's length without the terminating null, the size needed
    /// with it when the buffer is too small, or 0 on failure.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "GetFinalPathNameByHandleW")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static partial uint GetFinalPathNameByHandle(SafeFileHandle file, char* filePath, uint filePathLength, uint flags);

    /// <summary>
    /// GetLongPathNameW: the same length rule as GetFinalPathNameByHandle, or 0 on failure.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "GetLongPathNameW", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static partial uint GetLongPathName(string shortPath, char* longPath, uint longPathLength);

    /// <summary>DeviceIoControl: sends a control code to the file's driver, synchronously here.</summary>
    [LibraryImport(Library)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, nint inBuffer,
        uint inBufferSize, byte* outBuffer, uint outBufferSize, out uint bytesReturned, nint overlapped);

    /// <summary>SetDefaultDllDirectories: the directories searched when the process loads a library.</summary>
    [LibraryImport(Library)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool SetDefaultDllDirectories(uint directoryFlags);
}
