/*
 * Describes the signature check: a required status, whether the signature was embedded or came
 * from a catalog at CatalogPath, the signer, the timestamp, and any problem with its numeric error
 * code.
 */
namespace FileScope.Contracts;

public sealed record SignatureResult
{
    public required SignatureStatus Status { get; init; }
    public SignatureSource? Source { get; init; }
    public SignerInfo? Signer { get; init; }
    public DateTimeOffset? TimestampUtc { get; init; }
    public string? CatalogPath { get; init; }
    public SignatureProblem? Problem { get; init; }
    public int? ErrorCode { get; init; }
    public string? Detail { get; init; }
}
