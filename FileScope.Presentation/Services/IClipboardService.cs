namespace FileScope.Presentation.Services;

/// <summary>The system clipboard, as the copy commands use it.</summary>
public interface IClipboardService
{
    /// <summary>
    /// Puts the text on the clipboard; false when another program holds the clipboard and the
    /// text could not be placed.
    /// </summary>
    bool TrySetText(string text);
}
