/*
 * HandleInformation's conversion of the FILETIME values Windows reports into UTC times, with no
 * time where the value is unset or past what DateTime can hold.
 */
namespace FileScope.Windows.Tests;

public sealed class HandleInformationTests
{
    [Fact]
    public void ToUtc_reads_ticks_since_1601_as_a_UTC_time()
        => Assert.Equal(new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero),
            HandleInformation.ToUtc(125_911_584_000_000_000));

    [Theory]
    [InlineData(0L)]
    [InlineData(2_650_467_743_999_999_999L)]
    public void ToUtc_gives_no_time_for_an_unset_or_out_of_range_value(long fileTime)
        => Assert.Null(HandleInformation.ToUtc(fileTime));
}
