/*
 * The JSON report's names and values: the root's fields, the sections' own property names and
 * the contract names each enum value is written as.
 */
using System.Text.Json;
using FileScope.Core.Reporting;

namespace FileScope.Tests;

/// <summary>
/// One fully populated result is written by JsonReportWriter into a StringWriter, parsed back with
/// JsonDocument, and inspected through its root element. The tests pin the root's property order,
/// the camelCase names at the root against the snake_case names inside some sections, the lowercase
/// enum names, and the hexadecimal strings used for flag and error values. The request flags passed
/// to the writer can override what the result holds.
/// </summary>
public sealed class JsonReportTests
{
    /// <summary>
    /// Shared by both tests. The values are chosen to give checkable output: 1234.6 ms must come
    /// out as 1234, Hidden | Archive (0x2 | 0x20) as 0x22, and an ErrorCode of 255 as 0x000000FF.
    /// </summary>
    private static readonly FileInspectionResult s_result = new()
    {
        RequestedPath = "dl\\setup.exe",
        Status = InspectionStatus.Completed,
        StartedAtUtc = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero),
        Duration = TimeSpan.FromMilliseconds(1234.6),
        Stability = ContentStability.NoChangeDetected,
        Metadata = new FileMetadata { Name = "setup.exe", Attributes = FileAttributes.Hidden | FileAttributes.Archive },
        Type = new FileTypeResult { Status = FileTypeStatus.Unrecognized, BytesExamined = 8 },
        Extension = new ExtensionCheck { Status = ExtensionCheckStatus.NotAssessed, Explanation = "-" },
        Hash = new HashResult { Status = HashStatus.Computed, Sha256 = "ab", BytesHashed = 8 },
        Signature = new SignatureResult
        {
            Status = SignatureStatus.Untrusted,
            Problem = SignatureProblem.ExplicitlyDistrusted,
            ErrorCode = 255,
            Signer = new SignerInfo { CommonName = "Contoso" },
        },
        MarkOfTheWeb = new MarkOfTheWebResult { Status = MarkOfTheWebStatus.Present, ZoneId = 3, Zone = SecurityZone.Internet },
        Findings = [new InspectionFinding { Code = "c", Severity = FindingSeverity.Notice, Area = FindingArea.MarkOfTheWeb, Title = "t", Explanation = "e" }],
    };

    /// <summary>
    /// The result stays the same; only computeSha256 varies. With it false, the hash section is
    /// written as not requested even though s_result says Computed with a hash.
    /// </summary>
    private static async Task<JsonElement> WriteAsync(bool computeSha256 = true)
    {
        var output = new StringWriter();
        await JsonReportWriter.WriteAsync(s_result, output, computeSha256, verifySignature: true, "2.0.0", CancellationToken.None);
        return JsonDocument.Parse(output.ToString()).RootElement;
    }

    [Fact]
    public async Task Root_and_sections_use_their_names_and_the_contract_vocabulary()
    {
        var root = await WriteAsync();

        // Assert.Equal on sequences compares in order, so this fixes both the order of the root's
        // properties and that no others appear. statusDetail is expected even though s_result
        // never sets it.
        Assert.Equal(
            ["schemaVersion", "tool", "requestedPath", "status", "statusDetail", "startedAt", "durationMilliseconds",
             "stability", "file", "type", "extension", "hash", "signature", "markOfTheWeb", "findings"],
            root.EnumerateObject().Select(property => property.Name));
        Assert.Equal("noChangeDetected", root.GetProperty("stability").GetString());
        // 1234.6 ms is written as 1234, so the fraction is dropped rather than rounded up.
        Assert.Equal(1234, root.GetProperty("durationMilliseconds").GetInt64());
        Assert.Equal("2026-01-02T03:04:05+00:00", root.GetProperty("startedAt").GetString());
        // Each set flag is written as its own lowercase name, in the order hidden, then archive.
        Assert.Equal(["hidden", "archive"], root.GetProperty("file").GetProperty("attributes").EnumerateArray().Select(name => name.GetString()));
        Assert.Equal("0x00000022", root.GetProperty("file").GetProperty("attributesValue").GetString());
        // The hash section uses snake_case (bytes_hashed), unlike the root's camelCase names.
        Assert.Equal(8, root.GetProperty("hash").GetProperty("bytes_hashed").GetInt64());
        var signature = root.GetProperty("signature");
        Assert.Equal("untrusted", signature.GetProperty("status").GetString());
        Assert.Equal("explicitlyDistrusted", signature.GetProperty("problem").GetString());
        Assert.Equal("0x000000FF", signature.GetProperty("error_code").GetString());
        // publisher_verified is false for this Untrusted signature even though a signer common
        // name is set.
        Assert.False(signature.GetProperty("publisher_verified").GetBoolean());
        Assert.Equal("internet", root.GetProperty("markOfTheWeb").GetProperty("zone").GetString());
        var finding = root.GetProperty("findings")[0];
        Assert.Equal(("notice", "markOfTheWeb"), (finding.GetProperty("severity").GetString(), finding.GetProperty("area").GetString()));
    }

    [Fact]
    public async Task A_layer_that_was_not_requested_is_written_as_such()
    {
        // Only the flag differs from the other test; the result still holds a computed hash "ab".
        var hash = (await WriteAsync(computeSha256: false)).GetProperty("hash");

        Assert.Equal("notRequested", hash.GetProperty("status").GetString());
        // sha256 must be present as JSON null rather than left out, since GetProperty throws on a
        // missing property.
        Assert.Equal(JsonValueKind.Null, hash.GetProperty("sha256").ValueKind);
    }
}
