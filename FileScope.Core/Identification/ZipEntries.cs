/*
 * Refines a ZIP match into a more specific package type by walking the local file headers at the
 * start of the archive. ReadNames collects up to 64 entry names, plus the stored text of a first
 * entry named "mimetype"; Identify then applies fixed rules in priority order (mimetype, AppX, OPC
 * subtypes, Android, Java) and returns exactly one candidate, falling back to plain Zip.
 */
using System.Text;

namespace FileScope.Core.Identification;

/// <summary>
/// Looks at the names of the entries near the start of a ZIP archive to refine what a ZIP file is:
/// an OPC package (Office documents, NuGet and VSIX packages), an application package,
/// an Android package, or a Java archive. Only entry names are read; entries are never decompressed.
/// </summary>
internal static class ZipEntries
{
    /// <summary>
    /// Caps the walk at 64 headers; every rule sees only these names, so an entry beyond them is
    /// never considered.
    /// </summary>
    private const int MaximumEntries = 64;
    private const int MaximumNameLength = 1024;
    /// <summary>
    /// Bit 3 of the general-purpose flags, set when the sizes follow the entry data.
    /// </summary>
    private const ushort DataDescriptorFlag = 0x8;

    private static Candidate Refined(KnownFileType type, string reason, string? details = null) =>
        new(type, IdentificationConfidence.High, 0,
            "A ZIP archive (starts with \"PK\\x03\\x04\") whose entries identify it: " + reason + ".", details);

    private static string? FirstWithPrefix(List<string> names, string prefix)
    {
        // Matches follow archive order, so the first entry carrying the prefix is the one named in
        // the evidence.
        var match = names.Find(name => name.StartsWith(prefix, StringComparison.Ordinal));
        return match is null ? null : Shorten(match);
    }

    internal static Candidate Identify(scoped in Header header)
    {
        var names = ReadNames(in header, out var mimeType);

        // EPUB keeps its "mimetype" entry first and stores it without compression.
        if (mimeType is not null)
        {
            if (mimeType == "application/epub+zip")
            {
                return Refined(KnownFileTypes.Epub, "its first entry, \"mimetype\", reads \"application/epub+zip\"");
            }

            if (mimeType.StartsWith("application/vnd.oasis.opendocument.", StringComparison.Ordinal))
            {
                // The details carry only the part after the prefix, so
                // "application/vnd.oasis.opendocument.text" gives "text".
                return Refined(KnownFileTypes.OpenDocument, "its first entry, \"mimetype\", reads \"" + DisplayText.Escape(mimeType, 128) + "\"",
                    DisplayText.Escape(mimeType["application/vnd.oasis.opendocument.".Length..], 64));
            }
        }

        var isOpcPackage = names.Contains("[Content_Types].xml");

        // Checked before the OPC branch, so an archive with AppX entries is an AppPackage even
        // when it also holds "[Content_Types].xml".
        if (names.Exists(static name => name.StartsWith("AppxMetadata/", StringComparison.Ordinal) || name == "AppxManifest.xml"))
        {
            return Refined(KnownFileTypes.AppPackage, "it contains an AppX manifest");
        }

        if (isOpcPackage)
        {
            // Office subtypes are tried as word, xl, ppt and visio in turn; the first prefix
            // present decides.
            var word = FirstWithPrefix(names, "word/");
            if (word is not null)
            {
                return Refined(KnownFileTypes.WordDocument, "it contains \"[Content_Types].xml\" and \"" + word + "\"");
            }

            var excel = FirstWithPrefix(names, "xl/");
            if (excel is not null)
            {
                return Refined(KnownFileTypes.ExcelWorkbook, "it contains \"[Content_Types].xml\" and \"" + excel + "\"");
            }

            var powerPoint = FirstWithPrefix(names, "ppt/");
            if (powerPoint is not null)
            {
                return Refined(KnownFileTypes.PowerPointPresentation, "it contains \"[Content_Types].xml\" and \"" + powerPoint + "\"");
            }

            var visio = FirstWithPrefix(names, "visio/");
            if (visio is not null)
            {
                return Refined(KnownFileTypes.VisioDrawing, "it contains \"[Content_Types].xml\" and \"" + visio + "\"");
            }

            // A package author may name a nuspec file anything, but one at the root is the manifest.
            if (names.Exists(static name => !name.Contains('/', StringComparison.Ordinal) && name.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase)))
            {
                return Refined(KnownFileTypes.NuGetPackage, "it contains a .nuspec manifest");
            }

            if (names.Contains("extension.vsixmanifest"))
            {
                return Refined(KnownFileTypes.VsixPackage, "it contains \"extension.vsixmanifest\"");
            }
        }

        // An OPC package matching no subtype above falls through to these checks and finally to
        // plain Zip.
        if (names.Contains("AndroidManifest.xml") || names.Contains("classes.dex"))
        {
            return Refined(KnownFileTypes.Apk, "it contains an Android manifest or Dalvik code");
        }

        // Both the manifest and at least one .class entry among the names read are needed; a
        // manifest alone stays Zip.
        if (names.Contains("META-INF/MANIFEST.MF") && names.Exists(static name => name.EndsWith(".class", StringComparison.Ordinal)))
        {
            return Refined(KnownFileTypes.Jar, "it contains \"META-INF/MANIFEST.MF\" and Java classes");
        }

        // An archive starting with the end record has no local headers, so names is empty and no
        // first-entry detail is given.
        var evidence = header.StartsWith("PK\x05\x06"u8)
            ? "Starts with the ZIP end-of-archive record \"PK\\x05\\x06\" (an empty ZIP archive)."
            : "Starts with a ZIP local file header \"PK\\x03\\x04\".";
        return new(KnownFileTypes.Zip, IdentificationConfidence.High, 0, evidence,
            names.Count > 0 ? "first entry \"" + Shorten(names[0]) + "\"" : null);
    }

    private static string Shorten(string name) => DisplayText.Escape(name, 80);

    /// <summary>Reads the names of the leading local file headers, stopping at a bogus length.</summary>
    private static List<string> ReadNames(scoped in Header header, out string? mimeType)
    {
        var names = new List<string>();
        mimeType = null;
        var offset = 0;
        // The walk ends at the first offset without a local header signature, such as the central
        // directory, or after 64 names.
        while (names.Count < MaximumEntries && header.HasAt(offset, "PK\x03\x04"u8))
        {
            // Fields sit at fixed local header offsets: flags 6, method 8, sizes 18 and 22, name
            // and extra lengths 26 and 28; the name begins at 30.
            if (!header.TryUInt16LittleEndian(offset + 6, out var flags)
                || !header.TryUInt16LittleEndian(offset + 8, out var compression)
                || !header.TryUInt32LittleEndian(offset + 18, out var compressedSize)
                || !header.TryUInt32LittleEndian(offset + 22, out var uncompressedSize)
                || !header.TryUInt16LittleEndian(offset + 26, out var nameLength)
                || !header.TryUInt16LittleEndian(offset + 28, out var extraLength)
                || nameLength == 0 || nameLength > MaximumNameLength)
            {
                break;
            }

            var nameStart = offset + 30;
            if (nameStart + nameLength > header.Length)
            {
                break;
            }

            // Names are decoded as UTF-8 whatever the entry's flags say.
            var name = Encoding.UTF8.GetString(header.Bytes.Slice(nameStart, nameLength));
            names.Add(name);

            var dataStart = nameStart + nameLength + extraLength;
            // The mimetype text is read only from a first entry stored uncompressed, with equal
            // sizes of 1 to 128 bytes that lie within the held bytes.
            if (names.Count == 1 && name == "mimetype" && compression == 0 && compressedSize == uncompressedSize
                && compressedSize is > 0 and <= 128 && dataStart + compressedSize <= header.Length)
            {
                mimeType = Encoding.ASCII.GetString(header.Bytes.Slice(dataStart, (int)compressedSize));
            }

            // With flag bit 3 the sizes are in a descriptor after the data; do not follow them.
            if ((flags & DataDescriptorFlag) != 0 && compressedSize == 0)
            {
                break;
            }

            // Computed as long so a 32-bit size cannot overflow int, and it must fall within the
            // held bytes. Example: an entry at 0 with an 8-byte name, no extra field and 20 data
            // bytes gives dataStart 38 and a next offset of 58.
            var nextOffset = dataStart + (long)compressedSize;
            if (nextOffset > header.Length || nextOffset <= offset)
            {
                break;
            }

            offset = (int)nextOffset;
        }

        return names;
    }
}
