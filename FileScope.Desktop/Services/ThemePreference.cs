/*
 * Theme choices with System first, making it default(ThemePreference); unlike AppTheme, it has no
 * high-contrast value.
 */
namespace FileScope.Desktop.Services;

/// <summary>
/// How the operator chose to color FileScope. Unlike <see cref="AppTheme"/>,
/// this can express "follow Windows".
/// </summary>
public enum ThemePreference
{
    /// <summary>Track the operating system's light/dark app mode.</summary>
    System,

    Light,
    Dark
}
