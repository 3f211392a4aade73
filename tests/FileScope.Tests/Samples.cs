/*
 * File contents the tests write: the smallest bytes that carry each format's signature.
 */
using System.Buffers.Binary;
using System.Text;

namespace FileScope.Tests;

internal static class Samples
{
    public static byte[] Pdf => Encoding.ASCII.GetBytes("%PDF-1.7\n1 0 obj\n<<>>\nendobj\n");

    public static byte[] Text => Encoding.ASCII.GetBytes("hello world\n");

    public static byte[] ZoneIdentifier(int zoneId, string hostUrl)
        => Encoding.ASCII.GetBytes($"[ZoneTransfer]\r\nZoneId={zoneId}\r\nHostUrl={hostUrl}\r\n");

    /// <summary>An MZ header pointing at a PE header for a 64-bit x64 program.</summary>
    public static byte[] Executable
    {
        get
        {
            var bytes = new byte[1024];
            "MZ"u8.CopyTo(bytes);
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(60), 128);
            "PE\0\0"u8.CopyTo(bytes.AsSpan(128));
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(132), 0x8664);
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(134), 1);
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(148), 240);
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(150), 0x22);
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(152), 0x20B);
            return bytes;
        }
    }
}
