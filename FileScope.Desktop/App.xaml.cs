/*
 * The desktop's start. In Startup, once WPF's dispatcher is running (MainViewModel captures the UI
 * synchronization context when it is built), it loads the settings and creates the real classes:
 * ThemeService with the saved theme, the Windows inspector, the clipboard, file picker and shell
 * services, MainViewModel, the startup options from the first command-line argument, and
 * MainWindow at the saved zoom, which it shows. The window starts the startup inspection itself
 * when it has loaded. The theme is saved when the user picks one, the zoom preference when the
 * window closes, and the view model is disposed on exit. NativeLibraryPolicy is not applied: WPF
 * loads native libraries of its own from outside System32.
 */
using System.Windows;
using FileScope.Desktop.Services;
using FileScope.Presentation.ViewModels;
using FileScope.Windows;

namespace FileScope.Desktop;

/// <summary>FileScope's window application: <c>FileScope.Desktop [path]</c>.</summary>
public partial class App : Application
{
    private MainViewModel? _viewModel;

    private void OnStartup(object sender, StartupEventArgs e)
    {
        var settings = DesktopSettings.Load();
        var theme = new ThemeService(settings.Theme);
        var inspector = WindowsFileInspector.Create(TimeProvider.System);
        _viewModel = new MainViewModel(inspector, new ClipboardService(), new FilePickerService(),
            new ShellService(), TimeProvider.System);
        // The first argument, exactly as given, is the file to inspect at start.
        var startup = new StartupOptions { Path = e.Args.Length > 0 ? e.Args[0] : null };
        var window = new MainWindow(_viewModel, theme, startup, settings.Zoom);

        window.ThemePreferenceSelected += (_, preference) =>
        {
            settings.Theme = preference;
            settings.Save();
        };
        // ZoomPreference, not Zoom: null keeps following the Windows text size next time.
        window.Closed += (_, _) =>
        {
            settings.Zoom = window.ZoomPreference;
            settings.Save();
        };
        window.Show();
    }

    private void OnExit(object sender, ExitEventArgs e) => _viewModel?.Dispose();
}
