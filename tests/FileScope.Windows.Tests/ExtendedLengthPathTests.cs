/*
 * ExtendedLengthPath's two string rewrites, which need no file system: For, from each fully
 * qualified spelling to the extended-length form, and ForDisplay, back to what a reader expects.
 */
namespace FileScope.Windows.Tests;

public sealed class ExtendedLengthPathTests
{
    [Theory]
    [InlineData(@"C:\dir\file.txt", @"\\?\C:\dir\file.txt")]
    [InlineData(@"\\server\share\file.txt", @"\\?\UNC\server\share\file.txt")]
    [InlineData(@"\\.\C:\file.txt", @"\\?\C:\file.txt")]
    [InlineData(@"\\?\C:\dir\..\file.txt", @"\\?\C:\dir\..\file.txt")]
    public void For_gives_each_fully_qualified_spelling_the_extended_prefix(string path, string expected)
        => Assert.Equal(expected, ExtendedLengthPath.For(path));

    [Theory]
    [InlineData(@"C:file.txt")]
    [InlineData(@"dir\file.txt")]
    public void For_refuses_a_path_that_is_not_fully_qualified(string path)
        => Assert.Throws<ArgumentException>(() => ExtendedLengthPath.For(path));

    [Theory]
    [InlineData(@"\\?\C:\dir\file.txt", @"C:\dir\file.txt")]
    [InlineData(@"\\?\unc\server\share\file.txt", @"\\server\share\file.txt")]
    [InlineData(@"\\?\Volume{6b29fc40-ca47-1067-b31d-00dd010662da}\file.txt", @"\\?\Volume{6b29fc40-ca47-1067-b31d-00dd010662da}\file.txt")]
    public void ForDisplay_reverses_the_drive_and_UNC_forms_and_keeps_any_other(string extended, string expected)
        => Assert.Equal(expected, ExtendedLengthPath.ForDisplay(extended));
}
