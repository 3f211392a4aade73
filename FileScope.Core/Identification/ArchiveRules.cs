using FileScope.Contracts;

namespace FileScope.Core.Identification;

// Recognition of packaging and archive formats: ZIP (and the formats built on it),
// 7-Zip, RAR, the other archives and compressors, and disk images.
internal static partial class ArchiveRules
{
    private const int OpticalVolumeOffset = 0x8001;

    internal static void Detect(scoped in Header header, List<Candidate> candidates)
    {
        // A ZIP archive or ZIP-based document begins with a local file header; an empty
        // archive consists only of its 22-byte end-of-central-directory record.
        if (header.StartsWith("PK\u0003\u0004"u8) ||
            (header.StartsWith("PK\u0005\u0006"u8) && header.Length >= 22))
        {
            candidates.Add(ZipEntries.Identify(in header));
        }

        if (header.StartsWith([0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C]))
        {
            candidates.Add(High(KnownFileTypes.SevenZip,
                "Starts with the 7-Zip signature \"7z\\xBC\\xAF\\x27\\x1C\"."));
        }

        // RAR 5 and RAR 4 share a long prefix; RAR 5 has the longer signature, so it is checked
        // first and RAR 4 reported only when that does not match.
        if (header.StartsWith(Rar5))
        {
            candidates.Add(High(KnownFileTypes.Rar, "Starts with the RAR 5 signature \"Rar!\\x1A\\x07\\x01\\x00\".", details: "RAR 5"));
        }
        else if (header.StartsWith("Rar!\u001A\u0007\0"u8))
        {
            candidates.Add(High(KnownFileTypes.Rar, "Starts with the RAR 4 signature \"Rar!\\x1A\\x07\\x00\".", details: "RAR 4"));
        }

        if (header.StartsWith([0x1F, 0x8B, 0x08]))
        {
            candidates.Add(High(KnownFileTypes.Gzip, "Starts with the gzip signature 0x1F 0x8B and the deflate method."));
        }

        if (header.StartsWith("BZh"u8) &&
            header.TryByte(3, out var blockSize) && blockSize is >= 0x31 and <= 0x39 &&
            (header.HasAt(4, [0x31, 0x41, 0x59, 0x26, 0x53, 0x59]) || header.HasAt(4, [0x17, 0x72, 0x45, 0x38, 0x50, 0x90])))
        {
            candidates.Add(High(KnownFileTypes.Bzip2, "Starts with \"BZh\", a block size and the bzip2 block marker."));
        }

        if (header.StartsWith([0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00]))
        {
            candidates.Add(High(KnownFileTypes.Xz, "Starts with the XZ signature \"\\xFD7zXZ\\x00\"."));
        }

        if (header.StartsWith([0x28, 0xB5, 0x2F, 0xFD]))
        {
            candidates.Add(High(KnownFileTypes.Zstandard, "Starts with the Zstandard frame magic 0xFD2FB528."));
        }

        if (header.StartsWith([0x04, 0x22, 0x4D, 0x18]))
        {
            candidates.Add(High(KnownFileTypes.Lz4, "Starts with the LZ4 frame magic 0x184D2204."));
        }

        // A TAR header carries the "ustar" magic at offset 257, followed by a NUL in the
        // POSIX format or by a space in the older GNU format.
        if (header.HasAt(257, "ustar"u8))
        {
            if (header.HasAt(262, [0x00]) || header.HasAt(262, " "u8))
            {
                candidates.Add(High(KnownFileTypes.Tar, "Has the TAR \"ustar\" marker at offset 257."));
            }
        }

        // Cabinet (.cab) begins with the "MSCF" magic followed by four reserved zero bytes;
        // the zero bytes keep the four-letter signature from matching ordinary text.
        if (header.StartsWith([0x4D, 0x53, 0x43, 0x46, 0x00, 0x00, 0x00, 0x00]))
        {
            candidates.Add(High(KnownFileTypes.Cabinet, "Starts with the Cabinet signature \"MSCF\" and reserved zero bytes."));
        }

        // ar archives begin with their eight-byte global header; a Debian package is such an
        // archive whose first member is the debian-binary text.
        if (header.StartsWith("!<arch>\n"u8))
        {
            candidates.Add(header.HasAt(8, "debian-binary"u8)
                ? High(KnownFileTypes.DebianPackage, "Starts with \"!<arch>\\n\" and a \"debian-binary\" member.")
                : High(KnownFileTypes.ArArchive, "Starts with the ar archive signature \"!<arch>\\n\"."));
        }

        // RPM packages begin with their lead's magic bytes.
        if (header.StartsWith([0xED, 0xAB, 0xEE, 0xDB]))
        {
            candidates.Add(High(KnownFileTypes.Rpm, "Starts with the RPM lead magic 0xEDABEEDB."));
        }

        // Only versions 2 and 3 count.
        if (header.StartsWith("Cr24"u8) &&
            header.TryUInt32LittleEndian(4, out var crxVersion) && crxVersion is 2 or 3)
        {
            candidates.Add(High(KnownFileTypes.ChromeExtension,
                "Starts with the Chrome extension signature \"Cr24\", version " +
                crxVersion.ToString(System.Globalization.CultureInfo.InvariantCulture) + "."));
        }

        DetectDiskImages(in header, candidates);
    }

    private static void DetectDiskImages(scoped in Header header, List<Candidate> candidates)
    {
        // ISO 9660 and UDF images carry volume structures that begin sixteen
        // sectors in, so their signatures cannot come from the opening bytes.
        if (header.HasAt(OpticalVolumeOffset, "CD001"u8))
        {
            candidates.Add(High(KnownFileTypes.Iso9660, "Has the ISO 9660 volume descriptor \"CD001\" at offset 0x8001."));
        }
        else if (header.HasAt(OpticalVolumeOffset, "BEA01"u8) ||
                 header.HasAt(OpticalVolumeOffset, "NSR02"u8) ||
                 header.HasAt(OpticalVolumeOffset, "NSR03"u8))
        {
            candidates.Add(new Candidate(KnownFileTypes.Udf, IdentificationConfidence.High, 0,
                "Has the UDF volume descriptor \"" + header.AsciiAt(OpticalVolumeOffset, 5) + "\" at offset 0x8001."));
        }

        if (header.StartsWith("vhdxfile"u8))
        {
            candidates.Add(High(KnownFileTypes.Vhdx, "Starts with the VHDX signature \"vhdxfile\"."));
        }

        // A VHD's copy of its footer sits at the very start of dynamic (and differencing)
        // disks.
        if (header.StartsWith("conectix"u8))
        {
            candidates.Add(High(KnownFileTypes.Vhd, "Starts with the VHD footer copy \"conectix\" (a dynamic or differencing disk)."));
        }

        // Windows Imaging files (install.wim and capture files) share the "MSWIM" prefix
        // and a NUL pad.
        if (header.StartsWith("MSWIM\0\0\0"u8))
        {
            candidates.Add(High(KnownFileTypes.WindowsImage, "Starts with the Windows imaging signature \"MSWIM\"."));
        }
    }

    /// <summary>The RAR 5 marker block, "Rar!\x1A\x07\x01\x00".</summary>
    private static ReadOnlySpan<byte> Rar5 => "Rar!\u001A\u0007\u0001\0"u8;

    private static Candidate High(KnownFileType type, string evidence, string? details = null) =>
        new(type, IdentificationConfidence.High, 0, evidence, details);
}
