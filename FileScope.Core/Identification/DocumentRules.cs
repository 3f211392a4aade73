/*
 * Adds candidates for documents, databases and Windows system files by testing the header for
 * fixed signatures, nearly all of which must sit at offset 0. Detect tries each rule in a fixed
 * order and appends to the shared list without ranking, so one header can yield several
 * candidates, and the caller picks the winner. Only the PDF rule searches a window and can report
 * a nonzero offset. Some rules confirm the signature with a version or size field read through
 * Header's bounds-checked helpers.
 */
using System.Globalization;
using FileScope.Contracts;

namespace FileScope.Core.Identification;

/// <summary>
/// Rules for self-describing document containers and renderings: PDF, RTF, PostScript,
/// and the Microsoft compound formats that carry a container-level type marker.
/// </summary>
internal static class DocumentRules
{
    /// <summary>
    /// The window in which a PDF file may introduce its header. Readers tolerate junk
    /// bytes before <c>%PDF-</c>, and only the first 1024 bytes are searched; later
    /// occurrences are embedded text, not a second file.
    /// </summary>
    internal const int PdfHeaderWindow = 1024;

    internal static void Detect(in Header header, List<Candidate> candidates)
    {
        // The PDF check is the only rule here that can match away from offset 0. Running it first
        // does not make it win, because the caller ranks offset-0 proof ahead of it.
        DetectPdf(in header, candidates);

        if (header.StartsWith("{\\rtf"u8))
        {
            candidates.Add(High(KnownFileTypes.Rtf, "Starts with the RTF signature \"{\\rtf\"."));
        }

        if (header.StartsWith("%!PS"u8))
        {
            // Only the full "%!PS-Adobe-" prefix earns High; a bare "%!PS" is Medium.
            var confidence = header.StartsWith("%!PS-Adobe-"u8)
                ? IdentificationConfidence.High : IdentificationConfidence.Medium;
            // AsciiAt quotes up to 14 printable bytes, so "%!PS-Adobe-3.0" followed by a newline
            // is shown whole and the newline is dropped.
            candidates.Add(new Candidate(KnownFileTypes.PostScript, confidence, 0,
                $"Starts with the PostScript signature \"{header.AsciiAt(0, 14)}\"."));
        }

        if (header.StartsWith(new byte[] { 0xC5, 0xD0, 0xD3, 0xC6 }))
        {
            candidates.Add(High(KnownFileTypes.BinaryEps,
                "Starts with the binary EPS signature 0xC5D0D3C6."));
        }

        if (header.StartsWith(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }))
        {
            candidates.Add(High(KnownFileTypes.CompoundFile,
                "Starts with the OLE compound file signature 0xD0CF11E0A1B11AE1. Legacy Office documents, Windows Installer packages and Outlook messages all use this container."));
        }

        // The signature alone is not enough: the little-endian value at offset 4 must be exactly
        // 3, and a header shorter than 8 bytes fails the read and adds nothing.
        if (header.StartsWith("ITSF"u8) && header.TryUInt32LittleEndian(4, out var htmlHelpVersion)
            && htmlHelpVersion == 3)
        {
            candidates.Add(High(KnownFileTypes.HtmlHelp,
                "Starts with the compiled HTML Help signature \"ITSF\", version 3."));
        }

        if (header.StartsWith(new byte[]
        {
            0x4C, 0, 0, 0, 0x01, 0x14, 0x02, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0,
            0, 0, 0, 0x46,
        }))
        {
            candidates.Add(High(KnownFileTypes.Shortcut,
                "Starts with the Windows shell link header and its class ID 00021401-0000-0000-C000-000000000046."));
        }

        if (header.StartsWith("SQLite format 3\0"u8))
        {
            candidates.Add(High(KnownFileTypes.Sqlite, "Starts with \"SQLite format 3\\0\"."));
        }

        // Both database signatures sit at offset 4. AsciiAt(4, 15) stops before the terminating
        // zero, so "Standard Jet DB\0" is quoted as "Standard Jet DB".
        if (header.HasAt(4, "Standard Jet DB\0"u8) || header.HasAt(4, "Standard ACE DB\0"u8))
        {
            candidates.Add(High(KnownFileTypes.AccessDatabase,
                $"Has the Access database signature \"{header.AsciiAt(4, 15)}\" at offset 4."));
        }

        // Both "!BDN" at 0 and "SM" at 8 must match; HasAt fails when the window ends before
        // offset 10.
        if (header.StartsWith("!BDN"u8) && header.HasAt(8, "SM"u8))
        {
            candidates.Add(High(KnownFileTypes.OutlookDataFile,
                "Starts with the Outlook data file signature \"!BDN\" and \"SM\"."));
        }

        // A "regf" prefix only counts when at least 512 bytes were read, so a short file that
        // merely begins with those four bytes is not reported.
        if (header.StartsWith("regf"u8) && header.Length >= 512)
        {
            candidates.Add(High(KnownFileTypes.RegistryHive,
                "Starts with the registry hive signature \"regf\"."));
        }

        if (header.StartsWith("ElfFile\0"u8))
        {
            candidates.Add(High(KnownFileTypes.EventLog,
                "Starts with the event log signature \"ElfFile\\0\"."));
        }

        // Besides "MDMP", the 16-bit little-endian value at offset 4 must equal 0xA793.
        if (header.StartsWith("MDMP"u8) && header.TryUInt16LittleEndian(4, out var minidumpVersion)
            && minidumpVersion == 0xA793)
        {
            candidates.Add(High(KnownFileTypes.Minidump,
                "Starts with the minidump signature \"MDMP\" and version 0xA793."));
        }
    }

    /// <summary>
    /// Recognises a PDF header, with or without a version number.
    /// </summary>
    private static void DetectPdf(in Header header, List<Candidate> candidates)
    {
        // Searches only the first PdfHeaderWindow bytes, or the whole window when it is shorter;
        // -1 means no header and no candidate.
        var offset = header.IndexOf("%PDF-"u8, PdfHeaderWindow);
        if (offset < 0)
        {
            return;
        }

        // Reads up to three printable characters after "%PDF-". "%PDF-1.7" gives "1.7", which
        // passes the digit-dot-digit test, while "%PDF-" followed by a newline gives an empty
        // string and no version.
        var version = header.AsciiAt(offset + 5, 3);
        var hasVersion = version.Length == 3 && char.IsAsciiDigit(version[0])
            && version[1] == '.' && char.IsAsciiDigit(version[2]);
        var quotedVersion = hasVersion ? " version " + version : string.Empty;

        // At offset 0 the confidence depends only on the version: "%PDF-1.7" is High, a bare
        // "%PDF-" is Medium.
        if (offset == 0)
        {
            candidates.Add(new Candidate(KnownFileTypes.Pdf,
                hasVersion ? IdentificationConfidence.High : IdentificationConfidence.Medium,
                0, $"Starts with the PDF header \"%PDF-\"{quotedVersion}."));
        }
        else
        {
            // A header found later is always Medium and records its offset, e.g. 37 when 37 junk
            // bytes precede "%PDF-". The nonzero offset also keeps it out of the caller's first
            // rank.
            candidates.Add(new Candidate(KnownFileTypes.Pdf, IdentificationConfidence.Medium, offset,
                $"Contains a PDF header \"%PDF-\"{quotedVersion} at offset {offset.ToString(CultureInfo.InvariantCulture)}, within the first 1024 bytes where PDF readers look for it, but not at the start of the file."));
        }
    }

    private static Candidate High(KnownFileType type, string evidence) =>
        new(type, IdentificationConfidence.High, 0, evidence);
}
