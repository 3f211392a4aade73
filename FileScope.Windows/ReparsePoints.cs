/*
 * Turns the reparse data of an opened link into a target description and then into a path. Read
 * asks Windows for the raw bytes through the handle and hands them to Parse, which checks every
 * length against the buffer and returns a LinkTarget holding the tag, the substitute name and the
 * relative flag. Resolve turns that substitute into an extended-length path, either by stripping
 * the NT prefix of an absolute name or by walking a relative one against the link's own directory.
 * It accepts the result only if it has a drive, volume or share root, and Display builds on
 * Resolve to choose the text a report shows.
 */
using System.Buffers.Binary;
using FileScope.Windows.Interop;
using Microsoft.Win32.SafeHandles;

namespace FileScope.Windows;

/// <summary>
/// Reads the reparse data of entries the path walk opens with the reparse point open option, so the link
/// itself is what gets inspected, and works out where a link points, never guessing at absent data.
/// </summary>
internal static class ReparsePoints
{
    // The mount-point tag (junctions and volume mount points) and symbolic link tag, MS-FSCC 2.1.2.1.
    internal const uint MountPointTag = 0xA0000003;
    internal const uint SymbolicLinkTag = 0xA000000C;

    /// <summary>
    /// Bit of the symbolic-link flags word, read at body offset 8, that marks the substitute name
    /// as relative; no other flag bit is examined.
    /// </summary>
    const uint SymbolicLinkRelative = 0x00000001;

    // FSCTL_GET_REPARSE_POINT and the largest reparse data Windows returns.
    const uint FsctlGetReparsePoint = 0x000900A8;
    const int MaximumReparseDataSize = 16 * 1024;

    // The NT-namespace prefix of substitute names for drives, \??\C:\... (MS-FSCC 2.1.5.1).
    const string NtPrefix = @"\??\";

    /// <summary>
    /// Reads the reparse data of an open entry in the same form <see cref="LinkTarget.Substitute"/> documents.
    /// The handle must have been opened with the reparse point open option, or Windows resolves the link on
    /// the way in and the data is the target's, not the entry's. Returns null when Windows does not answer:
    /// the effect of a link that cannot be read is unknown, which is ambiguous.
    /// </summary>
    internal static unsafe LinkTarget? Read(SafeFileHandle entry)
    {
        var buffer = new byte[MaximumReparseDataSize];
        uint returned;
        fixed (byte* pointer = buffer)
        {
            if (!Kernel32.DeviceIoControl(entry, FsctlGetReparsePoint, nint.Zero, 0, pointer,
                    (uint)buffer.Length, out returned, nint.Zero))
            {
                return null;
            }
        }

        // Never trust the count Windows returned beyond what arrived in the buffer.
        return Parse(buffer.AsSpan(0, (int)Math.Min(returned, (uint)buffer.Length)));
    }

    /// <summary>
    /// Parses reparse data (MS-FSCC 2.1.2.1): the junction and symbolic-link layouts, the relative flag of a
    /// symbolic link, and no substitute name for any other tag. Null when the data is too short for what its
    /// own tag and lengths promise. Pure and total so the shapes can be replayed in tests.
    /// </summary>
    internal static LinkTarget? Parse(ReadOnlySpan<byte> data)
    {
        // The fixed 8-byte header: tag, data length, reserved (MS-FSCC 2.1.2.1).
        if (data.Length < 8)
        {
            return null;
        }

        // The tag sits at offset 0 and the 16-bit data length at offset 4, both little-endian; the
        // two reserved bytes at offset 6 are skipped.
        var tag = BinaryPrimitives.ReadUInt32LittleEndian(data);
        var dataLength = BinaryPrimitives.ReadUInt16LittleEndian(data[4..]);
        // The body must fit in what arrived: with 20 bytes of data and a declared length of 16, 8
        // + 16 = 24 exceeds 20 and the data is rejected.
        if (8 + dataLength > data.Length)
        {
            return null;
        }

        var body = data.Slice(8, dataLength);
        int nameBase;
        var relative = false;
        if (tag == MountPointTag)
        {
            nameBase = 8;
        }
        else if (tag == SymbolicLinkTag)
        {
            // A symbolic link has the mount point's four 16-bit fields (substitute offset and
            // length, print offset and length) plus a 32-bit flags word at body offset 8, so its
            // names start at 12 instead of 8; the length check must come before the flags are
            // read.
            nameBase = 12;
            if (body.Length < 12)
            {
                return null;
            }

            relative = (BinaryPrimitives.ReadUInt32LittleEndian(body[8..]) & SymbolicLinkRelative) != 0;
        }
        else
        {
            // A tag whose layout this parser does not know: its presence and tag are the finding,
            // and no target it does not understand is reported (MS-FSCC 2.1.2.1).
            return new LinkTarget(tag, Substitute: null, Relative: false);
        }

        if (body.Length < nameBase)
        {
            return null;
        }

        var substituteOffset = BinaryPrimitives.ReadUInt16LittleEndian(body);
        var substituteLength = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
        // The substitute offset counts from the start of the names area, not from the start of the
        // body; the print name is never read.
        var names = body[nameBase..];

        // Both lengths are byte counts and must describe whole UTF-16 characters inside the buffer.
        if (substituteLength == 0 || substituteOffset % 2 != 0 || substituteLength % 2 != 0 ||
            substituteOffset + substituteLength > names.Length)
        {
            return null;
        }

        // Example: offset 0 and length 14 decode seven UTF-16 characters from the start of the
        // names area; a decoded NUL anywhere inside makes the whole result null rather than a
        // truncated name.
        var substitute = System.Text.Encoding.Unicode.GetString(names.Slice(substituteOffset, substituteLength));
        return substitute.Contains('\0') ? null : new LinkTarget(tag, substitute, relative);
    }

    /// <summary>
    /// Where a link's target lies, as an extended-length path, or null when the data of the tag is not
    /// decoded, an absolute substitute name carries <c>.</c>/<c>..</c> segments, or the result has no drive,
    /// volume or share root (MS-FSCC 2.1.5).
    /// </summary>
    internal static string? Resolve(string linkPath, LinkTarget target)
    {
        var substitute = target.Substitute;
        if (substitute is null)
        {
            return null;
        }

        // Either result must pass the same root check the file source applies to requested paths,
        // so a target outside a drive, volume or share namespace yields null.
        var resolved = target.Relative ? ResolveRelative(linkPath, substitute) : FromNtPath(substitute);
        return resolved is not null && WindowsFileSource.HasFileSystemRoot(resolved) ? resolved : null;
    }

    /// <summary>
    /// What to show for a link's target: the recorded path text when <see cref="Resolve"/> cannot say where it
    /// lies or the target is relative, never a guess; an absolute target that resolves is shown in the display
    /// spelling.
    /// </summary>
    internal static string? Display(string linkPath, LinkTarget target)
    {
        var substitute = target.Substitute;
        if (substitute is null)
        {
            return null;
        }

        var resolved = Resolve(linkPath, target);
        // Of the three outcomes, only a resolved absolute target is respelled through ForDisplay;
        // a relative target shows its recorded text even when it resolves, as does any target that
        // does not resolve.
        return resolved is null ? substitute : target.Relative ? substitute : ExtendedLengthPath.ForDisplay(resolved);
    }

    // Drives and volumes name themselves \??\C:\ or \??\Volume{guid}\ (MS-FSCC 2.1.5.1). The tail is taken
    // with the extended-length prefix, unless it carries dot segments.
    static string? FromNtPath(string substitute)
    {
        if (!substitute.StartsWith(NtPrefix, StringComparison.Ordinal))
        {
            return null;
        }

        var tail = substitute[NtPrefix.Length..];
        // Example: \??\C:\data\x becomes the extended-length prefix followed by C:\data\x, while
        // \??\C:\a\..\b yields null instead of collapsing the dots.
        return HasDotSegment(tail) ? null : $"{ExtendedLengthPath.Prefix}{tail}";
    }

    // A relative substitute (possible only on a symbolic link) starts from the directory holding the link
    // (MS-FSCC 2.1.2.2); its . and .. segments are resolved here and never climb above the root.
    static string? ResolveRelative(string linkPath, string substitute)
    {
        var rootEnd = RootLength(linkPath);
        if (rootEnd <= 0)
        {
            return null;
        }

        var root = linkPath[..rootEnd];
        var segments = new List<string>();

        // A substitute that starts with a backslash is relative to the root; any other starts from the
        // link's own directory.
        if (substitute[0] != '\\')
        {
            var lastSeparator = linkPath.LastIndexOf('\\');
            if (lastSeparator >= rootEnd)
            {
                segments.AddRange(linkPath[rootEnd..lastSeparator].Split('\\', StringSplitOptions.RemoveEmptyEntries));
            }
        }

        // Worked example: link \\?\C:\a\b\link with substitute ..\c\d starts from [a, b], the ..
        // drops b, then c and d are added, giving \\?\C:\a\c\d; a .. with nothing left to drop is
        // ignored.
        foreach (var segment in substitute.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".")
            {
                continue;
            }

            if (segment == "..")
            {
                if (segments.Count > 0)
                {
                    segments.RemoveAt(segments.Count - 1);
                }
            }
            else
            {
                segments.Add(segment);
            }
        }

        // When the segments cancel out completely, for example a link at the root whose substitute
        // is .., the result is null rather than the bare root.
        return segments.Count == 0 ? null : $"{root}{string.Join('\\', segments)}";
    }

    /// <summary>
    /// Length of the extended-length prefix plus the share or drive root of a path, with its trailing
    /// separator: what a relative substitute is resolved against.
    /// </summary>
    internal static int RootLength(string extendedPath)
    {
        const int prefixLength = 4;     // \\?\
        if (!WindowsFileSource.HasFileSystemRoot(extendedPath))
        {
            return 0;
        }

        if (extendedPath.AsSpan(prefixLength).StartsWith(@"UNC\", StringComparison.OrdinalIgnoreCase))
        {
            // Example: in \\?\UNC\srv\share\dir\l the search from index 8 finds the separator
            // after srv at 11 and the one after share at 17, giving 18 and the root
            // \\?\UNC\srv\share\; with no separator after the share the result is 0.
            var serverSeparator = extendedPath.IndexOf('\\', prefixLength + 4);
            var root = serverSeparator < 0 ? -1 : extendedPath.IndexOf('\\', serverSeparator + 1);
            return root < 0 ? 0 : root + 1;
        }

        // Drive and volume paths end their root at the first separator after the prefix, so
        // \\?\C:\x gives 7 and a Volume{...} path ends just after the separator following the
        // closing brace.
        return extendedPath.IndexOf('\\', prefixLength) + 1;
    }

    // Whether the path carries a dot segment.
    static bool HasDotSegment(string path)
    {
        foreach (var segment in path.Split('\\'))
        {
            if (segment is "." or "..")
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// What reparse data says: the recorded tag, the target it names (<see cref="Substitute"/>; null when the
    /// tag is not one this parser understands), and whether a symbolic link's target is relative to the
    /// link's directory.
    /// </summary>
    internal readonly record struct LinkTarget(uint Tag, string? Substitute, bool Relative);
}
