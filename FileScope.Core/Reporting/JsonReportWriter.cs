/*
 * Writes one inspection result as the JSON report: the result becomes an InspectionReport and is
 * serialized with the source-generated InspectionReportJsonContext, indented, followed by a line
 * break. The default encoder escapes every character outside printable ASCII, so no text from the
 * file reaches a terminal as itself.
 */
using System.Text.Json;
using FileScope.Contracts;

namespace FileScope.Core.Reporting;

/// <summary>The machine-readable report, schema version <see cref="FileScopeContract.Version"/>.</summary>
public static class JsonReportWriter
{
    /// <summary>
    /// A layer that was not requested is written as not requested or not checked, whatever the
    /// result holds.
    /// </summary>
    public static async Task WriteAsync(
        FileInspectionResult result,
        TextWriter output,
        bool computeSha256,
        bool verifySignature,
        string version,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(output);
        var requested = result with
        {
            Hash = computeSha256 ? result.Hash : new HashResult { Status = HashStatus.NotRequested },
            Signature = verifySignature ? result.Signature : new SignatureResult { Status = SignatureStatus.NotChecked },
        };
        var json = JsonSerializer.Serialize(InspectionReport.From(requested, version), InspectionReportJsonContext.Default.InspectionReport);
        await output.WriteLineAsync(json.AsMemory(), cancellationToken);
    }
}
