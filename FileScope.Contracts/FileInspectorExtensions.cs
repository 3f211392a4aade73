/*
 * Lets callers inspect one path directly: the path is wrapped in a FileInspectionRequest, while
 * progress and cancellation pass through unchanged.
 */
namespace FileScope.Contracts;

/// <summary>
/// Convenience over the one <see cref="IFileInspector"/> method.
/// </summary>
public static class FileInspectorExtensions
{
    /// <summary>Inspects a single path. See <see cref="IFileInspector.InspectAsync"/> for the rest of the semantics.</summary>
    public static Task<FileInspectionResult> InspectAsync(
        this IFileInspector inspector,
        string path,
        IProgress<InspectionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // An extension call on a null receiver still reaches this body, so it fails here first.
        ArgumentNullException.ThrowIfNull(inspector);
        return inspector.InspectAsync(new FileInspectionRequest(path), progress, cancellationToken);
    }
}
