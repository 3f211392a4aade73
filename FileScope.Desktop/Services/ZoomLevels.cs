/*
 * The fixed zoom steps the window moves through, from 50 % to 300 %, and the Windows "make text
 * bigger" setting that the window follows while no zoom is chosen. Nearest snaps any value, NaN and
 * the infinities included, to one of the steps, so a remembered zoom is always a known level.
 */
using Microsoft.Win32;

namespace FileScope.Desktop.Services;

/// <summary>Zoom steps as scale factors, where 1.0 is 100 %.</summary>
internal static class ZoomLevels
{
    private const string AccessibilityKey = @"HKEY_CURRENT_USER\Software\Microsoft\Accessibility";

    /// <summary>Ascending; the first is Minimum and the last is Maximum.</summary>
    private static readonly double[] Levels = [0.5, 0.67, 0.75, 0.8, 0.9, 1.0, 1.1, 1.25, 1.5, 1.75, 2.0, 2.25, 2.5, 3.0];

    public static double Minimum => Levels[0];

    public static double Maximum => Levels[^1];

    /// <summary>The step closest to the zoom; 1.0 for NaN.</summary>
    public static double Nearest(double zoom)
    {
        if (double.IsNaN(zoom)) return 1.0;

        // Clamped first, so the infinities land on the end steps.
        var clamped = Math.Clamp(zoom, Minimum, Maximum);
        return Levels.MinBy(level => Math.Abs(level - clamped));
    }

    /// <summary>The first step above the zoom, or Maximum when there is none.</summary>
    public static double Larger(double zoom)
    {
        // The 0.001 margin keeps a zoom a hair under a step, such as 1.2499, from stepping onto it.
        foreach (var level in Levels)
        {
            if (level > zoom + 0.001) return level;
        }

        return Maximum;
    }

    /// <summary>The first step below the zoom, or Minimum when there is none.</summary>
    public static double Smaller(double zoom)
    {
        for (var index = Levels.Length - 1; index >= 0; index--)
        {
            if (Levels[index] < zoom - 0.001) return Levels[index];
        }

        return Minimum;
    }

    /// <summary>
    /// Windows' text size (Settings, Accessibility, Text size), 100 to 225 %, as 1.0 to 2.25; 1.0
    /// when it was never set.
    /// </summary>
    public static double WindowsTextScale()
        => Registry.GetValue(AccessibilityKey, "TextScaleFactor", null) is int percent
            ? Math.Clamp(percent, 100, 225) / 100.0
            : 1.0;
}
