/*
 * Turns core inspection results into records whose fields are display text.
 * MarkOfTheWebReport.From and FindingReport.From each copy their source object field by field,
 * passing enum-like values through ReportNames and leaving everything else unchanged.
 * InspectionReport is the root of the JSON report and gathers every section through its From.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using FileScope.Contracts;

namespace FileScope.Core.Reporting;

#pragma warning disable S1176
// Report records share the inspection-report data model's public type names.

/// <summary>
/// Presentation-shaped downloadable-content detail: reports the zone and referrer data and
/// explicitly leaves trust to the zone/evidence; this type is never itself a trust verdict.
/// </summary>
public sealed record MarkOfTheWebReport(
    string Status,
    int? ZoneId,
    string? Zone,
    string? ReferrerUrl,
    string? HostUrl,
    string? LastWriterPackageFamilyName,
    int? AppZoneId,
    string? RawContent,
    string? Detail)
{
#pragma warning restore S1176
    /// <summary>
    /// Status is always rendered through ReportNames. Zone is rendered only when present, so a
    /// missing zone stays null instead of becoming text. ZoneId and AppZoneId stay numeric beside
    /// the rendered name, and the URLs, writer name, raw content and detail are copied as given.
    /// </summary>
    internal static MarkOfTheWebReport From(MarkOfTheWebResult mark) => new(
        ReportNames.MarkOfTheWeb(mark.Status),
        mark.ZoneId,
        mark.Zone is { } zone ? ReportNames.Zone(zone) : null,
        mark.ReferrerUrl,
        mark.HostUrl,
        mark.LastWriterPackageFamilyName,
        mark.AppZoneId,
        mark.RawContent,
        mark.Detail);
}

/// <summary>
/// Presentation-shaped conversion of <see cref="InspectionFinding"/>; the enums are rendered as
/// text through <see cref="ReportNames"/>.
/// </summary>
#pragma warning disable S1176
// Report records share the inspection-report data model's public type names.
public sealed record FindingReport(
    string Code,
    string Severity,
    string Area,
    string Title,
    string Explanation)
{
#pragma warning restore S1176
    /// <summary>
    /// Only Severity and Area are converted to text. Code, Title and Explanation are copied
    /// unchanged.
    /// </summary>
    internal static FindingReport From(InspectionFinding finding) => new(
        finding.Code,
        ReportNames.Severity(finding.Severity),
        ReportNames.Area(finding.Area),
        finding.Title,
        finding.Explanation);
}

/// <summary>The program that wrote a report.</summary>
public sealed record ToolReport(string Name, string Version);

/// <summary>
/// The root of the JSON report (schema version <see cref="FileScopeContract.Version"/>): the run,
/// then one section per layer and the findings.
/// </summary>
public sealed record InspectionReport(
    int SchemaVersion,
    ToolReport Tool,
    string RequestedPath,
    string Status,
    string? StatusDetail,
    DateTimeOffset StartedAt,
    long DurationMilliseconds,
    string Stability,
    FileReport File,
    TypeReport Type,
    ExtensionReport Extension,
    HashReport Hash,
    SignatureReport Signature,
    MarkOfTheWebReport MarkOfTheWeb,
    IReadOnlyList<FindingReport> Findings)
{
    internal static InspectionReport From(FileInspectionResult result, string version) => new(
        FileScopeContract.Version,
        new ToolReport("filescope", version),
        result.RequestedPath,
        ReportNames.Status(result.Status),
        result.StatusDetail,
        result.StartedAtUtc,
        (long)result.Duration.TotalMilliseconds,
        ReportNames.Stability(result.Stability),
        FileReport.From(result.Metadata),
        TypeReport.From(result.Type),
        ExtensionReport.From(result.Extension),
        new HashReport(ReportNames.Hash(result.Hash.Status), result.Hash.Sha256, result.Hash.BytesHashed, result.Hash.Detail),
        SignatureReport.From(result.Signature),
        MarkOfTheWebReport.From(result.MarkOfTheWeb),
        result.Findings.Select(FindingReport.From).ToArray());
}
