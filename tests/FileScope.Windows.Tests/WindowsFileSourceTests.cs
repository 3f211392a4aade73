/*
 * The checks WindowsFileSource makes on a path's text and on the facts a handle reports, before
 * and while it opens: whether the path has a file-system root, whether it names a stream, whether
 * the attributes mark an online-only file, and whether a reparse tag is a name surrogate.
 */
namespace FileScope.Windows.Tests;

public sealed class WindowsFileSourceTests
{
    [Theory]
    [InlineData(@"\\?\C:\file.txt", true)]
    [InlineData(@"\\?\C:", false)]
    [InlineData(@"\\?\Volume{6b29fc40-ca47-1067-b31d-00dd010662da}\file.txt", true)]
    [InlineData(@"\\?\Volume{6b29fc40-ca47-1067-b31d-00dd010662da}", false)]
    [InlineData(@"\\?\UNC\server\share\file.txt", true)]
    [InlineData(@"\\?\UNC\server\pipe. \name", false)]
    [InlineData(@"\\?\UNC\server", false)]
    [InlineData(@"\\?\GLOBALROOT\Device\HarddiskVolume1\file.txt", false)]
    [InlineData(@"C:\file.txt", false)]
    public void HasFileSystemRoot_accepts_only_drive_volume_and_share_roots(string extendedPath, bool expected)
        => Assert.Equal(expected, WindowsFileSource.HasFileSystemRoot(extendedPath));

    [Theory]
    [InlineData(@"\\?\C:\dir\file.txt:Zone.Identifier", true)]
    [InlineData(@"\\?\UNC\server\share\file.txt:hidden", true)]
    [InlineData(@"\\?\C:\dir\file.txt", false)]
    public void NamesAlternateStream_finds_a_colon_after_the_root(string extendedPath, bool expected)
        => Assert.Equal(expected, WindowsFileSource.NamesAlternateStream(extendedPath));

    [Theory]
    [InlineData(FileAttributes.Offline, true)]
    [InlineData((FileAttributes)0x00040000, true)] // FILE_ATTRIBUTE_RECALL_ON_OPEN
    [InlineData((FileAttributes)0x00400000 | FileAttributes.Archive, true)] // FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS
    [InlineData(FileAttributes.Archive | FileAttributes.ReadOnly | FileAttributes.ReparsePoint, false)]
    public void IsOnlineOnly_reads_the_offline_and_recall_attributes(FileAttributes attributes, bool expected)
        => Assert.Equal(expected, WindowsFileSource.IsOnlineOnly(attributes));

    [Theory]
    [InlineData(0xA000000Cu, true)] // IO_REPARSE_TAG_SYMLINK
    [InlineData(0x9000601Au, false)] // IO_REPARSE_TAG_CLOUD_6
    public void IsNameSurrogate_reads_the_name_surrogate_bit_of_a_reparse_tag(uint tag, bool expected)
        => Assert.Equal(expected, WindowsFileSource.IsNameSurrogate(tag));
}
