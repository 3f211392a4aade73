namespace FileScope.Contracts;

/// <summary>
/// One type in the registry.
/// </summary>
public sealed record FileTypeInfo
{
    /// <summary>
    /// Stable, human-chosen id ("zip", "rtf", "jpeg") — lower-case ASCII, never reused.
    /// Consumers may persist it; renaming it is a breaking change.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>Display name as users say it: "ZIP archive", "Rich Text Format".</summary>
    public required string Name { get; init; }

    /// <summary>Drives the report's wording, and decides which plausible sources a claimed-vs-detected comparison treats as one bucket.</summary>
    public required FileTypeCategory Category { get; init; }

    /// <summary>
    /// Registered MIME type, when one exists.
    /// </summary>
    public string? MediaType { get; init; }

    /// <summary>Canonical extensions, most common first, without the dot, lower-case. Pure metadata — not a detection input.</summary>
    public IReadOnlyList<string> Extensions { get; init; } = Array.Empty<string>();
}
