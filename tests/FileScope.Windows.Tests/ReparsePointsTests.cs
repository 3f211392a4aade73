/*
 * ReparsePoints on reparse data built here as Windows returns it (MS-FSCC 2.1.2): parsing the
 * junction and symbolic-link layouts, refusing data its own lengths do not fit, and turning the
 * substitute name into the path the walk follows and the text a report shows.
 */
using System.Buffers.Binary;
using System.Text;

namespace FileScope.Windows.Tests;

/// <summary>
/// Reparse builds reparse buffers byte by byte, and Parse either reads them into a LinkTarget (tag,
/// substitute name, relative flag) or refuses them with null. Resolve and Display are given a
/// LinkTarget built directly, together with the link's own extended path. Resolve returns null
/// wherever no path with a file-system root results, and Display shows whatever Resolve would not
/// turn into a drive path exactly as recorded.
/// </summary>
public sealed class ReparsePointsTests
{
    private const uint Junction = ReparsePoints.MountPointTag;
    private const uint Symlink = ReparsePoints.SymbolicLinkTag;

    /// <summary>
    /// A reparse buffer: the header, the name offsets and lengths (the print name after the
    /// substitute), a symbolic link's flags, and the names in UTF-16.
    /// </summary>
    private static byte[] Reparse(uint tag, string substitute, uint? flags = null, string print = "P")
    {
        // There is an 8-byte header, then four 16-bit offset and length fields, plus 4 bytes of
        // flags when given. A junction to "\??\D:\target" (13 characters) with print name "P"
        // therefore has names from byte 16 and is 16 + 28 = 44 bytes long.
        var namesAt = 8 + (flags is null ? 8 : 12);
        var data = new byte[namesAt + (substitute.Length + print.Length) * 2];
        BinaryPrimitives.WriteUInt32LittleEndian(data, tag);
        // The data length counts everything after the 8-byte header: 44 - 8 = 36 in that example.
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(4), (ushort)(data.Length - 8));
        // The substitute offset at byte 8 stays 0, its length goes at 10, and the print name's
        // offset, placed right after the substitute, goes at 12 and its length at 14.
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(10), (ushort)(substitute.Length * 2));
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(12), (ushort)(substitute.Length * 2));
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(14), (ushort)(print.Length * 2));
        // Without flags the buffer has no flags field at all, which is the junction layout.
        if (flags is { } value)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(16), value);
        }

        Encoding.Unicode.GetBytes(substitute + print).CopyTo(data, namesAt);
        return data;
    }

    /// <summary>
    /// Only the symbolic link with flag value 1 is expected to be read as relative; the junction
    /// and flags 0 give absolute targets.
    /// </summary>
    [Theory]
    [InlineData(Junction, null, @"\??\D:\target", false)]
    [InlineData(Symlink, 0u, @"\??\D:\target", false)]
    [InlineData(Symlink, 1u, @"..\target", true)]
    public void Parse_reads_the_substitute_name_and_the_relative_flag(uint tag, uint? flags, string substitute,
        bool relative)
        => Assert.Equal(new ReparsePoints.LinkTarget(tag, substitute, relative),
            ReparsePoints.Parse(Reparse(tag, substitute, flags)));

    /// <summary>
    /// A tag with no known layout keeps its tag but gets a null substitute, even though the buffer
    /// holds a name.
    /// </summary>
    [Fact]
    public void Parse_keeps_the_tag_of_an_unknown_layout_without_a_target()
        => Assert.Equal(new ReparsePoints.LinkTarget(0x9000601A, null, false),
            ReparsePoints.Parse(Reparse(0x9000601A, "cloud data")));

    /// <summary>
    /// Each buffer breaks one rule: 7 bytes is shorter than the header, and one byte short leaves
    /// the declared data length unfilled.
    /// </summary>
    [Fact]
    public void Parse_refuses_data_its_own_lengths_do_not_fit()
    {
        var junction = Reparse(Junction, @"\??\D:\target");
        Assert.Null(ReparsePoints.Parse(junction.AsSpan(0, 7)));
        Assert.Null(ReparsePoints.Parse(junction.AsSpan(0, junction.Length - 1)));

        // A symbolic link with no flags and empty names is only 16 bytes, too short for its
        // 20-byte fixed part.
        var shortSymlink = Reparse(Symlink, "", flags: null, print: "");
        Assert.Null(ReparsePoints.Parse(shortSymlink));

        var oddOffset = Reparse(Junction, @"\??\D:\target");
        // An offset of 1 leaves the substitute off a two-byte UTF-16 boundary.
        oddOffset[8] = 1;
        Assert.Null(ReparsePoints.Parse(oddOffset));

        var pastTheNames = Reparse(Junction, @"\??\D:\target");
        // Setting the length's low byte to 0xFE makes the substitute 254 bytes, past the end of
        // the buffer.
        pastTheNames[10] = 0xFE;
        Assert.Null(ReparsePoints.Parse(pastTheNames));

        // A NUL inside the substitute name is refused as well.
        Assert.Null(ReparsePoints.Parse(Reparse(Junction, "\\??\\D:\\a\0b")));
    }

    /// <summary>
    /// Absolute targets are accepted only with the \??\ prefix and no "..". Relative ones are
    /// resolved against the link's folder: from \\?\C:\a\b\link, "..\c\.\d" gives C:\a\c\d and
    /// "\x\y" gives C:\x\y. "..\.." from C:\link climbs above the root and gives null, and a UNC
    /// link keeps its share root.
    /// </summary>
    [Theory]
    [InlineData(@"\\?\C:\a\link", @"\??\D:\target", false, @"\\?\D:\target")]
    [InlineData(@"\\?\C:\a\link", @"\??\D:\a\..\b", false, null)]
    [InlineData(@"\\?\C:\a\link", @"D:\target", false, null)]
    [InlineData(@"\\?\C:\a\link", @"\??\GLOBALROOT\Device\Null", false, null)]
    [InlineData(@"\\?\C:\a\b\link", @"..\c\.\d", true, @"\\?\C:\a\c\d")]
    [InlineData(@"\\?\C:\a\b\link", @"\x\y", true, @"\\?\C:\x\y")]
    [InlineData(@"\\?\C:\link", @"..\..", true, null)]
    [InlineData(@"\\?\UNC\server\share\dir\link", @"sub\f", true, @"\\?\UNC\server\share\dir\sub\f")]
    public void Resolve_turns_the_substitute_into_a_path_with_a_file_system_root(string linkPath, string substitute,
        bool relative, string? expected)
        => Assert.Equal(expected, ReparsePoints.Resolve(linkPath, new ReparsePoints.LinkTarget(Symlink, substitute, relative)));

    /// <summary>
    /// A \??\ drive target is shown without the prefix; a relative target, one that does not
    /// resolve, and a null substitute are shown as they were recorded.
    /// </summary>
    [Theory]
    [InlineData(@"\??\D:\target", false, @"D:\target")]
    [InlineData(@"..\target", true, @"..\target")]
    [InlineData(@"\??\GLOBALROOT\Device\Null", false, @"\??\GLOBALROOT\Device\Null")]
    [InlineData(null, false, null)]
    public void Display_shows_a_resolved_absolute_target_for_reading_and_any_other_as_recorded(string? substitute,
        bool relative, string? expected)
        => Assert.Equal(expected,
            ReparsePoints.Display(@"\\?\C:\a\link", new ReparsePoints.LinkTarget(Symlink, substitute, relative)));
}
