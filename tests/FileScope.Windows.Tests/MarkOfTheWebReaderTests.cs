/*
 * MarkOfTheWebReader's answer for a volume that cannot hold the Zone.Identifier stream, with and
 * without the file system's name.
 */
namespace FileScope.Windows.Tests;

public sealed class MarkOfTheWebReaderTests
{
    [Theory]
    [InlineData("FAT32", "The FAT32 file system does not support alternate data streams")]
    [InlineData(null, "This file system does not support alternate data streams")]
    public void Unsupported_says_the_file_system_cannot_store_the_mark(string? fileSystem, string expected)
    {
        var result = MarkOfTheWebReader.Unsupported(fileSystem);

        Assert.Equal(MarkOfTheWebStatus.Unsupported, result.Status);
        Assert.StartsWith(expected, result.Detail);
    }
}
