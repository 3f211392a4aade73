/*
 * Defines the immutable record that one report area emits per conclusion; every member is
 * required, so no finding can be built without its code, severity, area and both texts.
 */
namespace FileScope.Contracts;

/// <summary>
/// One conclusion one area reached — stable enough to show, summarise, or generate remediation for without
/// re-deriving it as English. <see cref="Code"/> plus the overall result is the report's machine-readable
/// summary contract. <see cref="Title"/> / <see cref="Explanation"/> stay presentation English —
/// not a stable API.
/// </summary>
public sealed record InspectionFinding
{
    /// <summary>Stable machine key, for remediation and report summaries.</summary>
    public required string Code { get; init; }

    /// <summary>
    /// How serious the finding is, as a typed value consumers can compare directly instead of
    /// reading the English text.
    /// </summary>
    public required FindingSeverity Severity { get; init; }

    /// <summary>The section that produced this finding — generated remediation groups by concern, not by raw token text.</summary>
    public required FindingArea Area { get; init; }

    /// <summary>Short human headline.</summary>
    public required string Title { get; init; }

    /// <summary>The longer presentation English behind <see cref="Title"/> — prose, wording may change.</summary>
    public required string Explanation { get; init; }
}
