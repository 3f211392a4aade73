/*
 * Defines one asynchronous inspection entry point that takes a request, with optional progress
 * reporting and cancellation, and yields a FileInspectionResult.
 */
namespace FileScope.Contracts;

public interface IFileInspector
{
    Task<FileInspectionResult> InspectAsync(
        FileInspectionRequest request,
        IProgress<InspectionProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
