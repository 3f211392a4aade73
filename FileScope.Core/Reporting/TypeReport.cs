/*
 * Converts a type inspection result into the public record, naming its status and converting the
 * primary match and every alternative through the same match conversion.
 */
namespace FileScope.Core.Reporting;

using System.Linq;

using FileScope.Contracts;

/// <summary>
/// A public, stable representation of a content-based type inspection result.
/// </summary>
public sealed record TypeReport(
    string Status,
    TypeMatchReport? Match,
    IReadOnlyList<TypeMatchReport> Alternatives,
    int BytesExamined,
    string Detail)
{
    /// <summary>
    /// A null match stays null, and alternatives are copied into a new array in their original
    /// order.
    /// </summary>
    internal static TypeReport From(FileTypeResult type) => new(
        ReportNames.TypeStatus(type.Status),
        type.Match is null ? null : TypeMatchReport.From(type.Match),
        type.Alternatives.Select(TypeMatchReport.From).ToArray(),
        type.BytesExamined,
        type.Detail);
}
