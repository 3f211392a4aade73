/*
 * Lists the three concrete themes, with no value for following the system.
 */
namespace FileScope.Desktop.Services;

/// <summary>
/// The visual theme the shell is rendered with.
/// </summary>
public enum AppTheme
{
    Light,
    Dark,
    HighContrast
}
