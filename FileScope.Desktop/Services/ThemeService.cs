/*
 * Applies the theme preference through WPF's own ThemeMode (System, Light, Dark) on every window
 * attached to it, at once when the preference changes; a window stops being followed when it
 * closes. WPF itself takes Windows' contrast colours whenever a contrast theme is on, so the
 * effective theme is HighContrast then, whatever was chosen; otherwise System follows Windows'
 * light or dark app mode, read from the user's personalization settings.
 */
using System.Windows;
using Microsoft.Win32;

namespace FileScope.Desktop.Services;

/// <summary>The theme the user chose, and the one the windows actually show.</summary>
public sealed class ThemeService
{
    private const string PersonalizeKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private readonly List<Window> _windows = [];

    public ThemeService(ThemePreference preference) => Preference = preference;

    public ThemePreference Preference { get; private set; }

    /// <summary>HighContrast while a Windows contrast theme is on; otherwise Light or Dark.</summary>
    public AppTheme EffectiveTheme => SystemParameters.HighContrast ? AppTheme.HighContrast : Preference switch
    {
        ThemePreference.Light => AppTheme.Light,
        ThemePreference.Dark => AppTheme.Dark,
        // AppsUseLightTheme is 0 for dark apps; a missing value means light, Windows' default.
        _ => Registry.GetValue(PersonalizeKey, "AppsUseLightTheme", 1) is 0 ? AppTheme.Dark : AppTheme.Light,
    };

    /// <summary>Remembers the preference and applies it to every attached window at once.</summary>
    public void SetPreference(ThemePreference preference)
    {
        Preference = preference;
        foreach (var window in _windows)
        {
            Apply(window);
        }
    }

    /// <summary>Applies the preference to the window, and later changes too until it closes.</summary>
    public void AttachWindow(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        Apply(window);
        _windows.Add(window);
        window.Closed += (_, _) => _windows.Remove(window);
    }

    private void Apply(Window window)
    {
        // ThemeMode is still marked experimental (WPF0001).
#pragma warning disable WPF0001
        window.ThemeMode = Preference switch
        {
            ThemePreference.Light => ThemeMode.Light,
            ThemePreference.Dark => ThemeMode.Dark,
            _ => ThemeMode.System,
        };
#pragma warning restore WPF0001
    }
}
