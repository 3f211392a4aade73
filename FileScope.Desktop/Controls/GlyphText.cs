/*
 * A text block in the Windows icon font, for a small glyph that stands beside a text saying the
 * same thing, such as the mark beside the transient message. It is decorative, so it gives screen
 * readers no element of its own: the text beside it is what they read.
 */
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;

namespace FileScope.Desktop.Controls;

/// <summary>A decorative icon-font glyph, hidden from screen readers.</summary>
public class GlyphText : TextBlock
{
    /// <summary>Segoe Fluent Icons on Windows 11, Segoe MDL2 Assets on Windows 10.</summary>
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public GlyphText() => FontFamily = IconFont;

    /// <summary>No automation peer, so the automation tree passes over the glyph.</summary>
    protected override AutomationPeer? OnCreateAutomationPeer() => null;
}
