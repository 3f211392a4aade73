/*
 * The two things the window remembers between runs, the theme preference and the zoom preference,
 * kept as JSON through SettingsJsonContext in FileScope's folder under the user's local
 * application data. A missing or unreadable file gives the defaults (follow the system theme, no
 * chosen zoom), and a write that fails is passed over: the window goes on with what it has.
 */
using System.IO;
using System.Text.Json;

namespace FileScope.Desktop.Services;

/// <summary>The window's remembered preferences.</summary>
internal sealed class DesktopSettings
{
    /// <summary>The theme chosen from the menu; System, the default, follows Windows.</summary>
    public ThemePreference Theme { get; set; }

    /// <summary>The chosen zoom, or null when the Windows text size is followed.</summary>
    public double? Zoom { get; set; }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FileScope", "settings.json");

    /// <summary>Reads the settings file; the defaults when it is missing or cannot be read.</summary>
    public static DesktopSettings Load()
    {
        try
        {
            using var stream = File.OpenRead(FilePath);
            // A file holding only "null" also gives the defaults.
            return JsonSerializer.Deserialize(stream, SettingsJsonContext.Default.DesktopSettings) ?? new DesktopSettings();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new DesktopSettings();
        }
    }

    /// <summary>Writes the settings file, creating its folder; a failed write is not an error.</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            using var stream = File.Create(FilePath);
            JsonSerializer.Serialize(stream, this, SettingsJsonContext.Default.DesktopSettings);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A preference that cannot be remembered is not worth stopping the window for.
        }
    }
}
