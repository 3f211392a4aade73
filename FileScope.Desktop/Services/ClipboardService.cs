/*
 * The clipboard for the copy commands, through WPF's Clipboard. Another program holding the
 * clipboard makes the call fail with an external exception after WPF's own retries, and that is
 * reported as false so the window can say the copy did not happen.
 */
using System.Runtime.InteropServices;
using System.Windows;
using FileScope.Presentation.Services;

namespace FileScope.Desktop.Services;

/// <summary>WPF's <see cref="Clipboard"/> as <see cref="IClipboardService"/>.</summary>
internal sealed class ClipboardService : IClipboardService
{
    public bool TrySetText(string text)
    {
        try
        {
            Clipboard.SetText(text);
            return true;
        }
        catch (ExternalException)
        {
            return false;
        }
    }
}
