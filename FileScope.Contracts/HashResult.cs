namespace FileScope.Contracts;

/// <summary>
/// SHA-256 digest, or why one is absent. Always a digest of the complete file.
/// </summary>
public sealed partial record HashResult
{
    /// <summary>
    /// The verdict: computed, not requested, withheld because the file changed while it was read, or
    /// unavailable.
    /// </summary>
    public required HashStatus Status { get; init; }

    /// <summary>Lower-case, full 64 hex digits. Present only when <see cref="Status"/> is <see cref="HashStatus.Computed"/>.</summary>
    public string? Sha256 { get; init; }

    /// <summary>Bytes read — equal to the file's size when present.</summary>
    public long? BytesHashed { get; init; }

    /// <summary>
    /// The read or open error for <see cref="HashStatus.Unavailable"/>, or why the digest was withheld for
    /// <see cref="HashStatus.FileChanged"/>. Absent on plain success.
    /// </summary>
    public string? Detail { get; init; }
}
