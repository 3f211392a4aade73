/*
 * The open-file dialog for Browse, owned by the main window so it stays in front of it. Links are
 * not followed: a chosen .lnk comes back as its own path and is inspected as itself, not as the
 * file it points to.
 */
using System.Windows;
using FileScope.Presentation.Services;
using Microsoft.Win32;

namespace FileScope.Desktop.Services;

/// <summary>WPF's <see cref="OpenFileDialog"/> as <see cref="IFilePickerService"/>.</summary>
internal sealed class FilePickerService : IFilePickerService
{
    public string? PickFile(string? initialDirectory)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a file to inspect",
            DereferenceLinks = false,
            InitialDirectory = initialDirectory ?? string.Empty,
        };

        return dialog.ShowDialog(Application.Current.MainWindow) == true ? dialog.FileName : null;
    }
}
