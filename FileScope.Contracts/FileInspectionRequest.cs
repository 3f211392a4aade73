/*
 * Immutable request naming one path, in which the SHA-256, signature and Mark-of-the-Web checks
 * default to on, while cloud download stays off unless set.
 */
namespace FileScope.Contracts;

public sealed record FileInspectionRequest(string Path)
{
    public bool ComputeSha256 { get; init; } = true;

    public bool VerifySignature { get; init; } = true;

    public bool ReadMarkOfTheWeb { get; init; } = true;

    public bool AllowCloudDownload { get; init; }
}
