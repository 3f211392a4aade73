/*
 * Runs every rule family over a file's opening bytes, ranks the candidates they raise and turns
 * the top one into the result. Detect first handles an empty file, then wraps at most HeaderLength
 * bytes and the file length in a Header. Collect passes that Header by reference to each rules
 * class, and all of them append to one shared list. Header is a ref struct over the caller's span,
 * so it cannot outlive the call. Its reads are bounds-checked, so a rule can probe any offset
 * without throwing.
 */
using FileScope.Contracts;

namespace FileScope.Core.Identification;

/// <summary>
/// Identifies a file by reading what it declares about itself.
/// </summary>
/// <remarks>
/// <para>
/// Each family of formats lives in its own rules class, which raises candidates as it
/// sees proof. This class decides which candidate wins. Every verdict rests on named
/// facts: the signature that was found, where it was found, and any check on the rest
/// of the header, so that a caller can show its working.
/// </para>
/// <para>
/// Verdicts carry a confidence level. <see cref="IdentificationConfidence.High"/> means
/// the claim rests on bytes a format defines as its own identification, and on structure
/// where the format has any. <see cref="IdentificationConfidence.Medium"/> means the bytes
/// match but something did not check out, such as an "MZ" file whose claimed PE header is
/// not where the format puts it. <see cref="IdentificationConfidence.Low"/> is for a bare
/// heuristic with no signature behind it.
/// </para>
/// </remarks>
public static class FileTypeDetector
{
    /// <summary>
    /// How much of the file's beginning is inspected. Large enough to reach past any
    /// header in these formats, small enough to read instantly.
    /// </summary>
    public const int HeaderLength = 64 * 1024;

    /// <summary>
    /// Identifies a file from its beginning.
    /// </summary>
    /// <param name="header">
    /// The opening bytes of the file, at most <see cref="HeaderLength"/> of them but the
    /// whole file when it is smaller.
    /// </param>
    /// <param name="fileLength">The full length of the file on disk, in bytes.</param>
    /// <returns>The identification result.</returns>
    public static FileTypeResult Detect(ReadOnlySpan<byte> header, long fileLength)
    {
        // A negative length throws before anything is read. Zero returns Empty without looking at
        // the bytes, even when some are passed.
        ArgumentOutOfRangeException.ThrowIfNegative(fileLength);

        if (fileLength == 0)
        {
            return new FileTypeResult
            {
                Status = FileTypeStatus.Empty,
                BytesExamined = 0,
                Detail = "The file is empty (0 bytes), so it has no content to identify.",
            };
        }

        // Bytes beyond HeaderLength are ignored, and BytesExamined reports how many were used.
        var inspected = header.Slice(0, Math.Min(header.Length, HeaderLength));
        // The file length is never taken below the window length, so a caller that understates it
        // cannot make rules see a file shorter than the bytes in hand.
        var window = new Header(inspected, Math.Max(fileLength, inspected.Length));

        var candidates = Collect(in window);
        if (candidates.Count == 0)
        {
            return new FileTypeResult
            {
                Status = FileTypeStatus.Unrecognized,
                BytesExamined = inspected.Length,
                Detail = "No known file signature matched. Many legitimate formats have none, so this says nothing about whether the file is safe.",
            };
        }

        // Collect has already ranked the list, so the first candidate is the verdict.
        var primary = candidates[0];
        // Further readings of the primary's own type are dropped, leaving only rival types as
        // alternatives.
        var alternatives = candidates.Skip(1).Where(candidate => candidate.Type != primary.Type).ToList();
        // Conflict means a rival at offset 0 is exactly as sure as the winner and above Low, e.g.
        // two High signatures at the start of the file. A rival that is only Medium, or found
        // later, leaves the verdict Identified.
        var conflict = alternatives.Exists(alternative =>
            alternative.Offset == 0 && alternative.Confidence == primary.Confidence
            && alternative.Confidence != IdentificationConfidence.Low);

        return new FileTypeResult
        {
            Status = conflict ? FileTypeStatus.Ambiguous : FileTypeStatus.Identified,
            Match = primary.ToMatch(),
            Alternatives = alternatives.Select(candidate => candidate.ToMatch()).ToArray(),
            BytesExamined = inspected.Length,
        };
    }

    /// <summary>
    /// Runs every rule family over the header and gathers what each one saw.
    /// </summary>
    private static List<Candidate> Collect(in Header header)
    {
        // Families append in the order they check, and ranking happens only after all have run. So
        // a Medium PDF header at offset 300 ends behind a High RTF signature at offset 0, whatever
        // order the families ran in.
        List<Candidate> candidates = new();

        ExecutableRules.Detect(in header, candidates);
        ArchiveRules.Detect(in header, candidates);
        DocumentRules.Detect(in header, candidates);
        MediaRules.Detect(in header, candidates);

        // Text heuristics run only when no family found better-than-Low proof at offset 0. A file
        // with a real signature at its start therefore never gets text candidates, while a PDF
        // header found after junk bytes still lets them run.
        if (!candidates.Exists(candidate => candidate.Offset == 0 && candidate.Confidence > IdentificationConfidence.Low))
        {
            TextRules.Detect(in header, candidates);
        }

        // Rank in one place, so every rule family competes on the same terms: signatures
        // found at the start of the file come first, then by confidence. The sort is
        // stable, so rules stay in the order they were tried.
        return candidates
            .Select((candidate, index) => (Candidate: candidate, index))
            .OrderBy(entry => entry.Candidate.Offset == 0 && entry.Candidate.Confidence > IdentificationConfidence.Low ? 0 : 1)
            .ThenByDescending(entry => entry.Candidate.Confidence)
            .ThenBy(entry => entry.index)
            .Select(entry => entry.Candidate)
            .ToList();
    }
}

/// <summary>
/// The view of the file a detection run works from: the opening bytes, and how long the
/// file really is.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Bytes"/> holds at most <see cref="FileTypeDetector.HeaderLength"/> of the file's
/// beginning; <see cref="FileLength"/> is the whole length. The two differ on large files, and
/// rules that measure whether a file fits its headers must use the length, not the
/// window, or a perfectly large media file reads as a puny one.
/// </para>
/// <para>
/// A signature only counts when its bytes lie inside <see cref="Bytes"/>, so most rules never
/// look at the length.
/// </para>
/// </remarks>
internal readonly ref struct Header
{
    internal Header(ReadOnlySpan<byte> bytes, long fileLength)
    {
        Bytes = bytes;
        FileLength = fileLength;
    }

    internal ReadOnlySpan<byte> Bytes { get; }

    internal long FileLength { get; }

    internal int Length => Bytes.Length;

    /// <summary>
    /// Returns false rather than throwing when the window is shorter than the signature.
    /// </summary>
    internal bool StartsWith(ReadOnlySpan<byte> signature) => Bytes.StartsWith(signature);

    /// <summary>
    /// Whether a signature occurs wholly inside the header at a fixed offset.
    /// </summary>
    internal bool HasAt(int offset, ReadOnlySpan<byte> signature)
        => offset >= 0 && offset <= Bytes.Length - signature.Length
            && Bytes.Slice(offset, signature.Length).SequenceEqual(signature);

    /// <summary>
    /// The Try readers share one contract: they return false with a zero value when any byte of the
    /// field falls outside the window, so a negative or out-of-range offset never throws.
    /// </summary>
    internal bool TryByte(int offset, out byte value)
    {
        if (offset >= 0 && offset < Bytes.Length)
        {
            value = Bytes[offset];
            return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// On a 10-byte window, offset 8 reads bytes 8 and 9, while offset 9 fails.
    /// </summary>
    internal bool TryUInt16LittleEndian(int offset, out ushort value)
    {
        if (offset >= 0 && offset <= Bytes.Length - 2)
        {
            value = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(Bytes.Slice(offset));
            return true;
        }

        value = 0;
        return false;
    }

    internal bool TryUInt32LittleEndian(int offset, out uint value)
    {
        if (offset >= 0 && offset <= Bytes.Length - 4)
        {
            value = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(Bytes.Slice(offset));
            return true;
        }

        value = 0;
        return false;
    }

    internal bool TryUInt32BigEndian(int offset, out uint value)
    {
        if (offset >= 0 && offset <= Bytes.Length - 4)
        {
            value = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(Bytes.Slice(offset));
            return true;
        }

        value = 0;
        return false;
    }

    internal bool TryUInt16BigEndian(int offset, out ushort value)
    {
        if (offset >= 0 && offset <= Bytes.Length - 2)
        {
            value = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(Bytes.Slice(offset));
            return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Locates a signature anywhere within the first <paramref name="limit"/> bytes, or -1.
    /// </summary>
    internal int IndexOf(ReadOnlySpan<byte> signature, int limit)
    {
        // A limit larger than the window is clipped to it, so a 500-byte file is searched whole
        // when the limit is 1024.
        var window = Bytes.Slice(0, Math.Min(limit, Bytes.Length));
        return window.IndexOf(signature);
    }

    /// <summary>
    /// The printable-ASCII run starting at <paramref name="offset"/>, capped at
    /// <paramref name="maximumLength"/> bytes. Used to quote what a signature actually said.
    /// </summary>
    internal string AsciiAt(int offset, int maximumLength)
    {
        // An offset outside the window quotes nothing rather than throwing.
        if (offset < 0 || offset >= Bytes.Length)
        {
            return string.Empty;
        }

        var span = Bytes.Slice(offset, Math.Min(maximumLength, Bytes.Length - offset));
        int count = 0;
        // Stops at the first byte outside 0x20 to 0x7E, so a signature followed by a zero or
        // control byte is quoted only up to that byte.
        while (count < span.Length && span[count] is >= 0x20 and < 0x7F)
        {
            count++;
        }

        return System.Text.Encoding.ASCII.GetString(span.Slice(0, count));
    }
}
