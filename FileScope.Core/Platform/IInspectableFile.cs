/*
 * Declares the handle that every inspection step reads through. Metadata, bytes at absolute
 * offsets, a version stamp, a signature check and the mark of the web all come from the one open
 * file, and Dispose ends access, so every call belongs before it.
 */
using FileScope.Contracts;

namespace FileScope.Core.Platform;

/// <summary>An open handle on a file under inspection.</summary>
/// <remarks>
/// The handle stays open for the whole assessment, so later reads see the same file
/// that was opened. A version stamp can be captured to tell whether the file has
/// changed in the meantime.
/// </remarks>
public interface IInspectableFile : IDisposable
{
    FileMetadata Metadata { get; }

    /// <summary>
    /// Whether writers are kept off the file while this handle is open.
    /// </summary>
    bool WritersExcluded { get; }

    /// <summary>
    /// Reads up to <paramref name="buffer"/>.Length bytes at the absolute offset.
    /// Independent of any shared cursor and of all other calls.
    /// </summary>
    /// <returns>
    /// The number of bytes actually read — which is <c>0</c> when
    /// <paramref name="offset"/> is at or past the end of the file.
    /// </returns>
    int Read(long offset, Span<byte> buffer);

    /// <summary>
    /// Comparing two stamps is how a caller learns whether the file changed between reads.
    /// </summary>
    FileVersionStamp CaptureVersion();

    SignatureResult VerifySignature(CancellationToken cancellationToken);

    MarkOfTheWebResult ReadMarkOfTheWeb(CancellationToken cancellationToken);
}
