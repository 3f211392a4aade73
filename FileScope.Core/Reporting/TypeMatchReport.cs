/*
 * Flattens one signature match into the public record, lifting the detected type's fields up
 * beside the match's own confidence, evidence and details.
 */
namespace FileScope.Core.Reporting;

using FileScope.Contracts;

/// <summary>
/// A public, stable representation of one signature match.
/// </summary>
public sealed record TypeMatchReport(
    string Id,
    string Name,
    string Category,
    string MediaType,
    IReadOnlyList<string> Extensions,
    string Confidence,
    string Evidence,
    string? Details)
{
    /// <summary>
    /// Category and confidence become report names; the extensions list is passed on as the same
    /// reference, not copied.
    /// </summary>
    internal static TypeMatchReport From(FileTypeMatch match) => new(
        match.Type.Id,
        match.Type.Name,
        ReportNames.Category(match.Type.Category),
        match.Type.MediaType,
        match.Type.Extensions,
        ReportNames.Confidence(match.Confidence),
        match.Evidence,
        match.Details);
}
