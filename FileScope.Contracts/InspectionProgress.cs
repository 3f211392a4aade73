namespace FileScope.Contracts;

/// <summary>
/// Coarse progress for a long-running inspection — UI-queue updates, never per-byte. Reported through
/// <see cref="IProgress{T}"/>: a borrowed callback, not a retained reference.
/// </summary>
public sealed record InspectionProgress(
    InspectionStage Stage,
    long BytesProcessed = 0,
    long? TotalBytes = null)
{
    /// <summary>
    /// Share of the known total read so far, in <c>[0, 1]</c>; <see langword="null"/> when the total is unknown
    /// (or <c>0</c>) — a zero total is not “0%”, it is <b>unknown</b>.
    /// </summary>
    public double? Fraction => TotalBytes is > 0 ? Math.Clamp(BytesProcessed / (double)TotalBytes.Value, 0d, 1d) : null;
}
