/*
 * Turns core inspection results into records whose fields are display text.
 * MarkOfTheWebReport.From and FindingReport.From each copy their source object field by field,
 * passing enum-like values through ReportNames and leaving everything else unchanged.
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
