/*
 * Immutable record gathering one inspection's outcome. Every section except the status detail and
 * the findings is marked required, so an object initializer must set each of them or compilation
 * fails.
 */
using System;
using System.Collections.Generic;

namespace FileScope.Contracts;

public sealed record FileInspectionResult
{
    public required string RequestedPath { get; init; }

    public required InspectionStatus Status { get; init; }

    public string? StatusDetail { get; init; }

    public required DateTimeOffset StartedAtUtc { get; init; }

    public required TimeSpan Duration { get; init; }

    public required ContentStability Stability { get; init; }

    public required FileMetadata Metadata { get; init; }

    public required FileTypeResult Type { get; init; }

    public required ExtensionCheck Extension { get; init; }

    public required HashResult Hash { get; init; }

    public required SignatureResult Signature { get; init; }

    public required MarkOfTheWebResult MarkOfTheWeb { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate findings without a null
    /// check.
    /// </summary>
    public IReadOnlyList<InspectionFinding> Findings { get; init; } = [];
}
