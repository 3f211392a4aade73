/*
 * The structures GetFileInformationByHandleEx fills for the four information classes the Windows
 * layer asks for, laid out field for field as the Win32 documentation declares them. Times are
 * FILETIME values in 100-nanosecond ticks; BOOLEAN members are single bytes.
 */
using System.Runtime.InteropServices;

namespace FileScope.Windows.Interop;

/// <summary>FILE_BASIC_INFO (40 bytes): the four times and the attributes.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FileBasicInfo
{
    public long CreationTime;
    public long LastAccessTime;
    public long LastWriteTime;
    public long ChangeTime;
    public uint FileAttributes;
}

/// <summary>FILE_STANDARD_INFO: allocated and end-of-file sizes, link count and two BOOLEAN flags.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FileStandardInfo
{
    public long AllocationSize;
    public long EndOfFile;
    public uint NumberOfLinks;
    public byte DeletePending;
    public byte Directory;
}

/// <summary>FILE_ATTRIBUTE_TAG_INFO: the attributes and, for a reparse point, its tag.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FileAttributeTagInfo
{
    public uint FileAttributes;
    public uint ReparseTag;
}

/// <summary>
/// FILE_ID_INFO: the volume serial number and the 128-bit FILE_ID_128 identifier; two values are
/// equal when the serial number and all 16 identifier bytes are.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct FileIdInfo : IEquatable<FileIdInfo>
{
    public ulong VolumeSerialNumber;
    public fixed byte FileId[16];

    public bool Equals(FileIdInfo other) => VolumeSerialNumber == other.VolumeSerialNumber
        && MemoryMarshal.CreateReadOnlySpan(ref FileId[0], 16).SequenceEqual(MemoryMarshal.CreateReadOnlySpan(ref other.FileId[0], 16));

    public override bool Equals(object? obj) => obj is FileIdInfo other && Equals(other);

    public override int GetHashCode() => VolumeSerialNumber.GetHashCode();

    public static bool operator ==(FileIdInfo left, FileIdInfo right) => left.Equals(right);

    public static bool operator !=(FileIdInfo left, FileIdInfo right) => !left.Equals(right);
}
