/*
 * Holds one reading raised by a rules class and converts it to the public match type once ranking
 * has chosen it.
 */
using FileScope.Contracts;

namespace FileScope.Core.Identification;

/// <summary>
/// A single proven reading of the file: one type, how sure we are, and the evidence.
/// </summary>
/// <param name="Type">The type the bytes point to.</param>
/// <param name="Confidence">How much support the reading rests on.</param>
/// <param name="Offset">Where in the file the proof sits, zero for the beginning.</param>
/// <param name="Evidence">The signature and check that were found, phrased as observation.</param>
/// <param name="Details">Format-specific facts the proof included, such as a PE image's machine type.</param>
internal sealed record Candidate(
    KnownFileType Type,
    IdentificationConfidence Confidence,
    int Offset,
    string Evidence,
    string? Details = null)
{
    /// <summary>
    /// Offset is used only for ranking and is not carried into the match; evidence and details pass
    /// through unchanged.
    /// </summary>
    internal FileTypeMatch ToMatch() => new()
    {
        Type = Type.Info,
        Confidence = Confidence,
        Evidence = Evidence,
        Details = Details,
    };
}
