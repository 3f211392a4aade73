using FileScope.Contracts;

namespace FileScope.Core.Platform;

/// <summary>
/// Opens a file for inspection without changing it and without running it.
/// </summary>
public interface IFileSource
{
    /// <summary>
    /// Opens the file. Never creates, modifies or executes anything.
    /// </summary>
    /// <param name="allowCloudDownload">
    /// Whether opening may download a cloud-only placeholder. When
    /// <see langword="false"/>, a placeholder is not downloaded.
    /// </param>
    FileOpenOutcome Open(
        string requestedPath,
        bool allowCloudDownload,
        CancellationToken cancellationToken);
}
