namespace FileScope.Presentation.Services;

/// <summary>The system's dialog for choosing one file to open.</summary>
public interface IFilePickerService
{
    /// <summary>
    /// Asks for one file, starting in <paramref name="initialDirectory"/> when there is one;
    /// the chosen file's path, or null when the dialog was cancelled.
    /// </summary>
    string? PickFile(string? initialDirectory);
}
