namespace FileScope.Contracts;

/// <summary>
/// One candidate identification, with how it was reached and how much to trust it.
/// </summary>
public sealed record FileTypeMatch
{
    /// <summary>The candidate type.</summary>
    public required FileTypeInfo Type { get; init; }

    /// <summary>How strongly identification trusts <see cref="Type"/>. Check this before acting on a type.</summary>
    public required IdentificationConfidence Confidence { get; init; }

    /// <summary>
    /// The concrete observation the candidate rests on — for example "bytes 0–5 match GIF87a" —
    /// exactly what the report shows next to the verdict. Never a bare assertion.
    /// </summary>
    public required string Evidence { get; init; }

    /// <summary>Optional deeper notes: what was read, sampled, decompressed, or could not be.</summary>
    public string? Details { get; init; }
}
