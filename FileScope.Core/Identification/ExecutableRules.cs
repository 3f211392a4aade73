/*
 * Adds candidates for executable and bytecode formats, running the MZ, ELF and Mach-O/Java checks
 * before the WebAssembly and DEX signatures. The MZ path follows the pointer at offset 60 to
 * decide between a PE image, a legacy 16-bit header and a bare DOS program. For a PE image,
 * DescribePe builds a short description from the COFF and optional headers and reports whether
 * they end early. DataDirectorySize reads one data-directory entry and is shared by DescribePe and
 * CertificateTableSize. Every read goes through Header's bounds-checked helpers, so a short header
 * yields null or no candidate rather than an exception.
 */
using System.Buffers.Binary;
using System.Globalization;
using FileScope.Contracts;

namespace FileScope.Core.Identification;

/// <summary>
/// Rules for code that runs on a machine or inside a platform runtime: PE, ELF, Mach-O,
/// Java class files and DEX, and WebAssembly.
/// </summary>
internal static class ExecutableRules
{
    /// <summary>
    /// Bits tested in the COFF Characteristics field that DescribePe reads.
    /// </summary>
    private const ushort ImageFileDll = 0x2000;
    private const ushort ImageFileSystem = 0x1000;

    /// <summary>
    /// Values of the optional header's magic field; any other value leaves the width unknown and
    /// the data directories unread.
    /// </summary>
    private const ushort Pe32Magic = 0x10B;
    private const ushort Pe32PlusMagic = 0x20B;

    /// <summary>
    /// The data directory index for the .NET runtime descriptor (CLR header).
    /// </summary>
    private const int ClrDirectoryIndex = 14;

    /// <summary>
    /// The data directory index for the certificate (authenticode) table, where the file
    /// offset is a seek position rather than a relative address.
    /// </summary>
    private const int SecurityDirectoryIndex = 4;

    internal static void Detect(in Header header, List<Candidate> candidates)
    {
        DetectMz(in header, candidates);
        DetectElf(in header, candidates);
        DetectMachOAndJava(in header, candidates);

        // The version is the little-endian 32-bit value at offset 4 and must be exactly 1.
        if (header.StartsWith("\0asm"u8) && header.TryUInt32LittleEndian(4, out var version)
            && version == 1u)
        {
            candidates.Add(new Candidate(KnownFileTypes.WebAssembly, IdentificationConfidence.High, 0,
                "Starts with the WebAssembly magic \"\\0asm\" and version 1."));
        }

        // Requires a zero byte at offset 7 after "dex\n"; the three bytes at offsets 4 to 6 are
        // quoted as the version.
        if (header.StartsWith("dex\n"u8) && header.HasAt(7, "\0"u8))
        {
            candidates.Add(new Candidate(KnownFileTypes.Dex, IdentificationConfidence.High, 0,
                $"Starts with the Dalvik signature \"dex\\n{header.AsciiAt(4, 3)}\"."));
        }
    }

    /// <summary>
    /// Recognises the MS-DOS "MZ" signature, deciding whether it is a modern PE image or a
    /// legacy 16-bit executable by looking where the new-style header should start.
    /// </summary>
    private static void DetectMz(in Header header, List<Candidate> candidates)
    {
        if (!header.StartsWith("MZ"u8))
        {
            return;
        }

        // Offset 60 holds the file address of the extended header. A value below 64 would
        // point back into the DOS header itself, and one beyond int.MaxValue cannot be read.
        if (!header.TryUInt32LittleEndian(60, out var peOffset))
        {
            return;
        }

        // Out-of-range pointers become -1 so the tests below fail: 0x80 becomes 128, while 0x20 or
        // 0x80000000 become -1.
        var peSeek = peOffset is >= 64 and <= int.MaxValue ? (int)peOffset : -1;
        // The pointer must land on "PE\0\0" inside the inspected window; HasAt fails when the
        // signature lies beyond it.
        if (peSeek > 0 && header.HasAt(peSeek, "PE\0\0"u8))
        {
            var peOffsetHex = "0x" + peSeek.ToString("X", CultureInfo.InvariantCulture);
            // A truncated header still gives a High candidate, with a note added to the proof. The
            // description is null when even the COFF fields cannot be read.
            var description = DescribePe(in header, peSeek, out var truncated);
            var proof = $"Starts with \"MZ\", and the header it points to at offset {peOffsetHex} reads \"PE\\0\\0\".";
            if (truncated)
            {
                proof += " The PE header is cut short, so the file is truncated or damaged.";
            }

            candidates.Add(new Candidate(KnownFileTypes.Pe, IdentificationConfidence.High, 0,
                proof, description));
            return;
        }

        // An NE, LE or LX header marks a legacy executable that modern Windows will not run.
        if (peSeek > 0 && (header.HasAt(peSeek, "NE"u8) || header.HasAt(peSeek, "LE"u8) || header.HasAt(peSeek, "LX"u8)))
        {
            // Only the two bytes at the pointer are checked, and the quote repeats them, e.g.
            // "NE".
            candidates.Add(new Candidate(KnownFileTypes.DosExecutable, IdentificationConfidence.High, 0,
                $"Starts with \"MZ\" and has a 16-bit \"{header.AsciiAt(peSeek, 2)}\" header; this is a legacy format modern Windows does not run."));
            return;
        }

        // Separates an unreadable header from a missing one. With a 64 KiB window, a pointer of
        // 0x20000 in a 200000-byte file lies past the bytes read but inside the file, so it gets
        // the first note. An out-of-range pointer, or one past the file's end, gets the second.
        var truncationNote = peSeek > 0 && peSeek >= header.Length && peSeek < header.FileLength
            ? "its extended header lies beyond the part FileScope reads"
            : "it has no valid PE header, so it is a DOS program or a damaged Windows executable";

        // Both fallbacks are Medium, since "MZ" matched but its structure could not be confirmed.
        candidates.Add(new Candidate(KnownFileTypes.DosExecutable, IdentificationConfidence.Medium, 0,
            "Starts with the DOS executable signature \"MZ\", but " + truncationNote + "."));
    }

    /// <summary>
    /// Summarises a PE image: architecture, image kind and the details that matter when
    /// judging whether a file that claims to be something else is hiding one.
    /// </summary>
    private static string DescribePe(in Header header, int peOffset, out bool truncated)
    {
        truncated = false;
        // The four-byte "PE\0\0" signature is followed by the COFF header, whose machine,
        // optional-header size and characteristics fields sit at +0, +16 and +18.
        var coffOffset = peOffset + 4;

        // If any of the three fields lies outside the window, nothing can be described and the
        // header is marked truncated.
        if (!header.TryUInt16LittleEndian(coffOffset, out var machine)
            || !header.TryUInt16LittleEndian(coffOffset + 16, out var optionalHeaderSize)
            || !header.TryUInt16LittleEndian(coffOffset + 18, out var characteristics))
        {
            truncated = true;
            return null;
        }

        List<string> parts = new();

        // The optional header follows the 20-byte COFF header, and its first 16-bit field is the
        // magic that sets the width.
        var optionalHeader = coffOffset + 20;
        var hasMagic = header.TryUInt16LittleEndian(optionalHeader, out var magic);
        var width = hasMagic && magic == Pe32PlusMagic ? "64-bit"
            : hasMagic && magic == Pe32Magic ? "32-bit" : "unknown-width";
        parts.Add(width + " (" + MachineName(machine) + ")");

        ushort subsystem = 0;
        // The subsystem at optional-header offset 68 is read only when the declared size covers
        // both of its bytes (68 + 2 = 70). Otherwise it stays unknown and no subsystem name is
        // added.
        var hasSubsystem = optionalHeaderSize >= 70 && header.TryUInt16LittleEndian(optionalHeader + 68, out subsystem);

        // A driver needs both subsystem 1 and the system flag; an image with the DLL flag that
        // fails this test is still described as a DLL.
        var isDriver = hasSubsystem && subsystem == 1 && (characteristics & ImageFileSystem) != 0;
        if (isDriver)
        {
            parts.Add("driver");
        }
        else if ((characteristics & ImageFileDll) != 0)
        {
            parts.Add("DLL");
        }
        else
        {
            parts.Add("program");
        }

        if (hasSubsystem)
        {
            var name = SubsystemName(subsystem);
            // Drivers skip the subsystem name, which for them would only repeat "native
            // subsystem".
            if (name != null && !isDriver)
            {
                parts.Add(name);
            }
        }

        if (hasMagic && (magic == Pe32Magic || magic == Pe32PlusMagic))
        {
            // A null size, from a header too short to tell, fails the pattern just like zero, so
            // neither adds a note.
            if (DataDirectorySize(in header, peOffset, ClrDirectoryIndex) is > 0)
            {
                parts.Add(".NET assembly");
            }

            if (DataDirectorySize(in header, peOffset, SecurityDirectoryIndex) is > 0)
            {
                parts.Add("contains an embedded signature block");
            }

            // The data directory count ends the fixed fields; a header that claims it, or a
            // first directory entry, but whose bytes stop short is truncated.
            var directoryCountOffset = optionalHeader + (magic == Pe32PlusMagic ? 108 : 92);
            // Truncation is judged at the directory count, 92 (PE32) or 108 (PE32+) bytes into the
            // optional header. It is flagged when the declared size covers the count but its four
            // bytes cannot be read. It is also flagged when the count is nonzero and the declared
            // size covers the first entry, but that entry's size field at +8 cannot be read.
            truncated = optionalHeaderSize >= directoryCountOffset - optionalHeader + 4
                && (!header.TryUInt32LittleEndian(directoryCountOffset, out var directoryCount)
                    || (directoryCount > 0 && optionalHeaderSize >= directoryCountOffset - optionalHeader + 12
                        && !header.TryUInt32LittleEndian(directoryCountOffset + 8, out _)));
        }
        else
        {
            // With an unrecognised magic, only an unreadable magic counts as truncation; an
            // unknown value that was read does not.
            truncated = !hasMagic;
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// The size, in bytes, of a PE data directory entry, or null when the header is too
    /// short to tell. Shared with the trailing-data check, which must not report bytes a
    /// signer put in the file on purpose.
    /// </summary>
    internal static uint? DataDirectorySize(in Header header, int peOffset, int index)
    {
        const int OptionalHeaderOffset = 20;

        var coffOffset = peOffset + 4;
        if (!header.TryUInt16LittleEndian(coffOffset + 16, out var optionalHeaderSize)
            || !header.TryUInt16LittleEndian(coffOffset + OptionalHeaderOffset, out var magic)
            || magic is not (Pe32Magic or Pe32PlusMagic))
        {
            return null;
        }

        // The directory table begins after the fixed fields ending at 92 (PE32) or 108
        // (PE32+), which is where the NumberOfRvaAndSizes counter sits.
        var directoryBase = magic == Pe32PlusMagic ? 108 : 92;
        // The entry's offset inside the optional header. The CLR entry, index 14, in
        // PE32+ is at 108 + 4 + 14 × 8 = 224 with its size at 228, so the declared optional-header
        // size must be at least 232.
        var entryOffset = directoryBase + 4 + index * 8;

        // The entry must fall within the declared directory count and the declared optional-header
        // size, and its bytes must lie in the window. Any failure gives null, not zero.
        if (!header.TryUInt32LittleEndian(coffOffset + OptionalHeaderOffset + directoryBase, out var directoryCount)
            || directoryCount <= (uint)index
            || optionalHeaderSize < entryOffset + 8
            || !header.TryUInt32LittleEndian(coffOffset + OptionalHeaderOffset + entryOffset + 4, out var size))
        {
            return null;
        }

        return size;
    }

    /// <summary>
    /// The size of a PE image's certificate table, zero when it carries no signature block.
    /// Used to tell a genuinely signed installer, whose trailing bytes are a signature by
    /// design, from an unsigned one with data glued on.
    /// </summary>
    internal static uint? CertificateTableSize(ReadOnlySpan<byte> bytes)
    {
        // Wraps the whole buffer as the window, with its own length as the file length, so every
        // read is limited to the bytes passed in.
        var header = new Header(bytes, bytes.Length);
        // Checks the pointer at offset 60 and the "PE\0\0" signature; any failure means the buffer
        // is not read as a PE image and gives null.
        if (!header.StartsWith("MZ"u8) || !header.TryUInt32LittleEndian(60, out var peOffset)
            || peOffset < 64 || peOffset >= int.MaxValue || !header.HasAt((int)peOffset, "PE\0\0"u8))
        {
            return null;
        }

        return DataDirectorySize(in header, (int)peOffset, SecurityDirectoryIndex);
    }

    /// <summary>
    /// Unknown machine codes are shown as four hex digits, so 0x1234 gives "machine 0x1234"; zero
    /// gives "any machine".
    /// </summary>
    internal static string MachineName(ushort machine) => machine switch
    {
        0x014C => "x86",
        0x8664 => "x64",
        0xAA64 => "ARM64",
        0xA641 => "ARM64EC",
        0xA64E => "ARM64X",
        0x01C0 or 0x01C4 => "ARM",
        0x0200 => "Itanium",
        0x0EBC => "EFI byte code",
        0x5064 => "RISC-V 64",
        0 => "any machine",
        _ => "machine 0x" + machine.ToString("X4", CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Returns null for codes without a name, and DescribePe then adds no subsystem part.
    /// </summary>
    private static string SubsystemName(ushort subsystem) => subsystem switch
    {
        1 => "native subsystem",
        2 => "Windows GUI",
        3 => "console",
        9 => "Windows CE GUI",
        10 => "EFI application",
        11 => "EFI boot-service driver",
        12 => "EFI runtime driver",
        13 => "EFI ROM",
        14 => "Xbox",
        16 => "Windows boot application",
        _ => null,
    };

    /// <summary>
    /// Recognises an ELF image and summarises its class, byte order and image type.
    /// </summary>
    private static void DetectElf(in Header header, List<Candidate> candidates)
    {
        // The class byte at 4 and the byte-order byte at 5 must both be readable; a header of
        // fewer than six bytes adds nothing.
        if (!header.StartsWith("\u007FELF"u8) || !header.TryByte(4, out var elfClass) || !header.TryByte(5, out var encoding))
        {
            return;
        }

        // Each field must be 1 or 2. Other values still give a Medium candidate, because the
        // signature matched.
        if (elfClass is < 1 or > 2 || encoding is < 1 or > 2)
        {
            candidates.Add(new Candidate(KnownFileTypes.Elf, IdentificationConfidence.Medium, 0,
                "Starts with \"\\x7FELF\" but its class or byte-order field is invalid."));
            return;
        }

        var width = elfClass == 2 ? "64-bit" : "32-bit";
        // Encoding 1 reads the type at offset 16 little-endian and encoding 2 big-endian. An
        // unreadable or unlisted type leaves only the width, e.g. "64-bit". A 64-bit type 3 gives
        // "64-bit, shared object or position-independent executable".
        if ((encoding == 1 ? header.TryUInt16LittleEndian(16, out var type) : header.TryUInt16BigEndian(16, out type))
            && type is >= 1 and <= 4)
        {
            width += type switch
            {
                1 => ", relocatable object",
                2 => ", executable",
                3 => ", shared object or position-independent executable",
                _ => ", core dump",
            };
        }

        candidates.Add(new Candidate(KnownFileTypes.Elf, IdentificationConfidence.High, 0,
            "Starts with the ELF signature \"\\x7FELF\" with a valid class and byte order.", width));
    }

    /// <summary>
    /// Recognises Mach-O executables, universal binaries, and Java class files, which share
    /// the "CAFEBABE" magic and are told apart by the word that follows.
    /// </summary>
    private static void DetectMachOAndJava(in Header header, List<Candidate> candidates)
    {
        // The first four bytes are read big-endian, so each Mach-O signature is listed once in
        // each byte order.
        if (!header.TryUInt32BigEndian(0, out var magic))
        {
            return;
        }

        switch (magic)
        {
            case 0xFEEDFACE:
            case 0xCEFAEDFE:
                candidates.Add(new Candidate(KnownFileTypes.MachO, IdentificationConfidence.High, 0,
                    "Starts with the 32-bit Mach-O signature.", "32-bit"));
                return;

            case 0xFEEDFACF:
            case 0xCFFAEDFE:
                candidates.Add(new Candidate(KnownFileTypes.MachO, IdentificationConfidence.High, 0,
                    "Starts with the 64-bit Mach-O signature.", "64-bit"));
                return;

            // The next big-endian word decides the format: 1 to 30 is read as a universal binary's
            // architecture count, and anything else as a class-file version.
            case 0xCAFEBABE:
                if (!header.TryUInt32BigEndian(4, out var countOrVersion))
                {
                    return;
                }

                if (countOrVersion is >= 1 and <= 30)
                {
                    candidates.Add(new Candidate(KnownFileTypes.MachO, IdentificationConfidence.High, 0,
                        $"Starts with 0xCAFEBABE followed by an architecture count of {countOrVersion}, the layout of a universal (fat) Mach-O binary.",
                        "universal binary"));
                }
                else
                {
                    // The low 16 bits must lie in 45 to 199 and are printed before the high 16
                    // bits. Bytes 00 00 00 34 give 52, which is above 30, so the text reads
                    // "52.0". Values that fail both tests add no candidate.
                    var minor = countOrVersion & 0xFFFF;
                    if (minor is >= 45 and < 200)
                    {
                        candidates.Add(new Candidate(KnownFileTypes.JavaClass, IdentificationConfidence.High, 0,
                            $"Starts with 0xCAFEBABE followed by class-file version {minor}.{countOrVersion >> 16}."));
                    }
                }

                break;
        }
    }
}
