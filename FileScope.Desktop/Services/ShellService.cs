/*
 * Show in folder: Explorer opens the folder that holds the file, with the file selected, through
 * the shell's own SHOpenFolderAndSelectItems. A path the shell cannot parse, such as that of a file
 * moved or deleted since it was inspected, gives no item list, and then nothing opens and the
 * answer is false. The call runs on the UI thread, whose COM apartment the shell needs.
 */
using FileScope.Desktop.Interop;
using FileScope.Presentation.Services;

namespace FileScope.Desktop.Services;

/// <summary>Explorer as <see cref="IShellService"/>.</summary>
internal sealed class ShellService : IShellService
{
    public Task<bool> ShowInFolderAsync(string path)
    {
        var item = Shell32.ILCreateFromPath(path);
        if (item == 0) return Task.FromResult(false);

        try
        {
            // With no child items, the one item list names the file to select in its parent folder.
            return Task.FromResult(Shell32.SHOpenFolderAndSelectItems(item, 0, 0, 0) >= 0);
        }
        finally
        {
            Shell32.ILFree(item);
        }
    }
}
