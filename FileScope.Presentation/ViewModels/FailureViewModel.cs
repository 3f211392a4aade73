/*
 * The failure panel for a run that could not produce a report: a title from the result's status,
 * and a message that is the engine's own detail, made printable, or a fixed sentence for the
 * status when the engine gave none. The announcement names the file and repeats the title, as a
 * report's announcement names the file and its headline.
 */
using FileScope.Contracts;
using FileScope.Presentation.Formatting;

namespace FileScope.Presentation.ViewModels;

/// <summary>Why a file could not be inspected, in the words the failure panel shows.</summary>
public sealed class FailureViewModel
{
    private FailureViewModel(string title, string message, string announcement)
    {
        Title = title;
        Message = message;
        Announcement = announcement;
    }

    /// <summary>What went wrong, in a few words, for example "File not found".</summary>
    public string Title { get; }

    /// <summary>Why, and what can be done about it.</summary>
    public string Message { get; }

    /// <summary>The whole failure as one sentence, for screen readers.</summary>
    public string Announcement { get; }

    /// <summary>Builds the panel for one result that has no report.</summary>
    /// <param name="result">The engine's result.</param>
    /// <param name="format">How values read on this computer.</param>
    public static FailureViewModel FromResult(FileInspectionResult result, ValueFormat format)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(format);

        // Statuses this code does not know get the generic pair rather than an exception.
        (string title, string fallback) = result.Status switch
        {
            InspectionStatus.NotFound => ("File not found",
                "No file exists at this path. It may have been moved, renamed or deleted."),
            InspectionStatus.AccessDenied => ("Access denied",
                "Windows did not let FileScope read this file."),
            InspectionStatus.InUse => ("File in use",
                "Another program has the file open and does not let others read it. Close that program and try again."),
            InspectionStatus.NotAFile => ("Not a file",
                "The path names a folder, a drive or a device. FileScope inspects one file at a time."),
            InspectionStatus.InvalidPath => ("Path cannot be used",
                "Windows cannot open a file by this path."),
            _ => ("Could not inspect the file",
                "FileScope could not read the file."),
        };

        string message = result.StatusDetail is { } detail ? DisplayText.Reveal(detail, 4096) ?? string.Empty : fallback;
        string name = DisplayText.Reveal(result.Metadata.Name, 4096) ?? string.Empty;
        return new FailureViewModel(title, message, $"Inspection failed. {name}: {title}.");
    }
}
