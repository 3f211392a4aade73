/*
 * Carries the whole outcome of inspecting one file: a required status and requested path, optional
 * file details and timestamps, one nullable result per check, and lists of findings and
 * limitations. Terminal builds an early-exit result that holds only the status, the two paths, the
 * derived file name and the given limitations, and leaves every check result null.
 */
namespace FileScope.Contracts;

public sealed record FileInspectionResult
{
    public required InspectionStatus Status { get; init; }
    public required string RequestedPath { get; init; }
    public string? ResolvedPath { get; init; }
    public string? FileName { get; init; }
    public long? SizeBytes { get; init; }
    public DateTimeOffset? CreatedUtc { get; init; }
    public DateTimeOffset? ModifiedUtc { get; init; }
    public DateTimeOffset? AccessedUtc { get; init; }
    public FileTypeResult? TypeIdentification { get; init; }
    public HashChecksResult? Hashes { get; init; }
    public SignatureResult? Signature { get; init; }
    public MarkOfTheWebResult? MarkOfTheWeb { get; init; }
    /// <summary>
    /// Both lists default to empty rather than null, so callers can enumerate them without a null
    /// check.
    /// </summary>
    public IReadOnlyList<Finding> Findings { get; init; } = [];
    public IReadOnlyList<Limitation> Limitations { get; init; } = [];

    /// <summary>
    /// FileName is taken from the resolved path with Path.GetFileName, so C:\data\a.txt gives
    /// a.txt; when no resolved path is given it stays null.
    /// </summary>
    public static FileInspectionResult Terminal(
        InspectionStatus status,
        string requestedPath,
        string? resolvedPath = null,
        params Limitation[] limitations)
        => new()
        {
            Status = status,
            RequestedPath = requestedPath,
            ResolvedPath = resolvedPath,
            FileName = resolvedPath is null ? null : Path.GetFileName(resolvedPath),
            Limitations = limitations
        };
}
