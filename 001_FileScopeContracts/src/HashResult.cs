namespace FileScope.Contracts;

/// <summary>
/// SHA-256 digest, or why one is absent. Always a digest of the complete file.
/// </summary>
public sealed partial record HashResult
{
    /// <summary>
    /// The verdict: read state, worker failure, cancellation, or a skip because metadata says the source is
    /// enormous. That last skip is normalized as <see cref="HashStatus.Cancelled"/> in v1 (RFC-001 D4);
    /// callers inspect <see cref="Detail"/> when policy — not a real user cancel — triggered it.
    /// </summary>
    public required HashStatus Status { get; init; }

    /// <summary>Lower-case, full 64 hex digits. Present only when <see cref="Status"/> is <see cref="HashStatus.Computed"/>.</summary>
    public string? Sha256 { get; init; }

    /// <summary>Bytes read — equal to the file's size when present.</summary>
    public long? BytesHashed { get; init; }

    /// <summary>
    /// Errno name/message for <see cref="HashStatus.ReadError"/>, raw detail for <see cref="HashStatus.AccessDenied"/>,
    /// or the read-time size cap when the file grew past it (RFC-001 D5). Absent on plain success.
    /// </summary>
    public string? Detail { get; init; }
}
