/*
 * Groups the MD5, SHA-1 and SHA-256 results, each of which is null when absent, together with
 * ContentStability, which starts at NotRead.
 */
using System.Security.Cryptography;

namespace FileScope.Contracts;

public sealed record HashChecksResult
{
    public ContentStability ContentStability { get; init; } = ContentStability.NotRead;
    public HashResult? Md5 { get; init; }
    public HashResult? Sha1 { get; init; }
    public HashResult? Sha256 { get; init; }
}

/// <summary>
/// Each hash carries a required status and its value, and may hold a reference value with a flag
/// saying whether the two matched.
/// </summary>
public sealed partial record HashResult
{
    public HashAlgorithmName Algorithm { get; init; }
    public string? Value { get; init; }
    public string? ReferenceValue { get; init; }
    public bool? ReferenceMatches { get; init; }
}
