/*
 * The About window: FileScope's name and version, what it does and promises, and the keyboard
 * shortcuts the main window handles. The version is the assembly's informational version up to
 * any '+', as the command line prints it. The content starts at the zoom it is given, scrolls to
 * the shortcuts when asked, once it is laid out, and Escape closes the window.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace FileScope.Desktop;

/// <summary>About FileScope, with its keyboard shortcuts.</summary>
public partial class AboutWindow : Window
{
    public AboutWindow(bool scrollToShortcuts, double zoom)
    {
        InitializeComponent();
        VersionText.Text = "Version " + InformationalVersion();
        ZoomHost.LayoutTransform = new ScaleTransform(zoom, zoom);
        PreviewKeyDown += OnPreviewKeyDown;
        if (scrollToShortcuts)
            Loaded += (_, _) => ScrollToShortcuts();
    }

    /// <summary>Puts the shortcuts heading at the top of the view, as far as the content allows.</summary>
    private void ScrollToShortcuts()
    {
        // Measured from the scroller, so the zoom is already in the offset.
        var top = ShortcutsHeading.TransformToAncestor(Scroller).Transform(new Point()).Y;
        Scroller.ScrollToVerticalOffset(Scroller.VerticalOffset + top);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
        {
            Close();
            e.Handled = true;
        }
    }

    // Keeps only the text before '+', so 'a+b' shows as 'a'.
    private static string InformationalVersion()
        => typeof(AboutWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0]
            ?? "0.0.0";
}
