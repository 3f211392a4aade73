/*
 * The detector on a few signatures, text and the empty file, and the extension check that
 * compares a name with what the detector found.
 */
using System.Text;
using FileScope.Core.Assessment;
using FileScope.Core.Identification;

namespace FileScope.Tests;

/// <summary>
/// Each detector row hands raw bytes and their full length to FileTypeDetector.Detect and checks
/// the status and type id that come back. The extension tests take the detector's reading and pass
/// it, with an extension, to ExtensionAssessor.Assess. The comparison is made only against the
/// confident PDF reading: the empty and plain-text readings both come back NotAssessed, with an
/// explanation saying why.
/// </summary>
public sealed class IdentificationTests
{
    /// <summary>
    /// Each row holds a label, the content, the expected status and the expected type id. The id is
    /// null where the detector is expected to find no match. In the UTF-8 row each 'é' is two
    /// bytes, so the content is 3 + 10,000 bytes.
    /// </summary>
    public static TheoryData<string, byte[], FileTypeStatus, string?> Contents => new()
    {
        { "PE", Samples.Executable, FileTypeStatus.Identified, "pe" },
        { "PDF", Samples.Pdf, FileTypeStatus.Identified, "pdf" },
        { "RAR 5", "Rar!\u001A\u0007\u0001\0rest"u8.ToArray(), FileTypeStatus.Identified, "rar" },
        // 5,000 two-byte characters behind a byte-order mark: the 8 KiB sample ends inside one.
        { "UTF-8", [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes(new string('é', 5000))], FileTypeStatus.Identified, "text" },
        { "binary", [0x00, 0x01, 0x02, 0x03, 0xFF, 0xFE, 0x00, 0x80], FileTypeStatus.Unrecognized, null },
        { "empty", [], FileTypeStatus.Empty, null },
    };

    [Theory]
    [MemberData(nameof(Contents))]
    public void Detector_names_the_type_its_signature_shows(string because, byte[] content, FileTypeStatus status, string? id)
    {
        // The length is passed separately from the bytes, so the empty row reaches the detector as
        // a zero length.
        var result = FileTypeDetector.Detect(content, content.Length);

        // Assert.True with the label, rather than Assert.Equal, so a failing row reports which
        // sample it was.
        Assert.True(status == result.Status, because);
        // The null-conditional yields null when there is no match, which the binary and empty rows
        // expect.
        Assert.Equal(id, result.Match?.Type.Id);
    }

    [Theory]
    [InlineData("report.txt", ExtensionCheckStatus.Mismatch)]
    [InlineData("report.PDF", ExtensionCheckStatus.Consistent)]
    [InlineData("report", ExtensionCheckStatus.NoExtension)]
    [InlineData("report.bin", ExtensionCheckStatus.NotAssessed)]
    public void Extension_is_compared_with_a_confident_reading(string name, ExtensionCheckStatus expected)
    {
        // Every row compares against the same PDF reading; only the name changes. "report.PDF"
        // coming out Consistent shows the comparison ignores case.
        var type = FileTypeDetector.Detect(Samples.Pdf, Samples.Pdf.Length);

        // A null from ExtensionOf becomes an empty string, which the "report" row expects to be
        // reported as NoExtension.
        Assert.Equal(expected, ExtensionAssessor.Assess(FileNames.ExtensionOf(name) ?? string.Empty, type).Status);
    }

    [Fact]
    public void Extension_is_not_compared_with_an_empty_or_low_confidence_reading()
    {
        var empty = ExtensionAssessor.Assess(".pdf", FileTypeDetector.Detect([], 0));
        var text = ExtensionAssessor.Assess(".pdf", FileTypeDetector.Detect(Samples.Text, Samples.Text.Length));

        Assert.Equal(ExtensionCheckStatus.NotAssessed, empty.Status);
        // The explanations are checked only by prefix or substring, so wording after them can
        // change.
        Assert.StartsWith("The file is empty", empty.Explanation);
        Assert.Equal(ExtensionCheckStatus.NotAssessed, text.Status);
        Assert.Contains("only low confidence", text.Explanation);
    }
}
