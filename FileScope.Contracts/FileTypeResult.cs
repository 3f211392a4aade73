namespace FileScope.Contracts;

/// <summary>
/// The answer to “what kind of file is this, really?” — a verdict plus the evidence behind it.
/// </summary>
public sealed partial record FileTypeResult
{
    /// <summary>
    /// The verdict. Check this first; the shape of the rest of the result depends on it.
    /// </summary>
    public required FileTypeStatus Status { get; init; }

    /// <summary>
    /// The probable type, when identification reasonably decided on one; <see langword="null"/> for every other status.
    /// Per-file sampled identification is decision support, not proof that the name is the type.
    /// </summary>
    public FileTypeMatch? Match { get; init; }

    /// <summary>
    /// Other plausible types worth showing under <see cref="Match"/>: same-bucket disagreement or a weaker read.
    /// </summary>
    public IReadOnlyList<FileTypeMatch> Alternatives { get; init; } = Array.Empty<FileTypeMatch>();

    /// <summary>
    /// The leading bytes identification actually looked at. The UI shows this so the user can judge
    /// how much of the picture they're seeing — identification never reads a whole, normal-size file.
    /// </summary>
    public int BytesExamined { get; init; }

    /// <summary>Extra human-readable context, used mainly with <see cref="FileTypeStatus.Unrecognized"/> and <see cref="FileTypeStatus.Unavailable"/>.</summary>
    public string? Detail { get; init; }
}
