namespace FileScope.Presentation.Services;

/// <summary>The system shell, for showing a file where it lies.</summary>
public interface IShellService
{
    /// <summary>
    /// Opens the folder that holds the file, with the file selected; false when the folder could
    /// not be opened.
    /// </summary>
    Task<bool> ShowInFolderAsync(string path);
}
