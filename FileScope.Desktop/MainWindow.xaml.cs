/*
 * Hosts the inspection view model in one window and turns input into its calls: key shortcuts,
 * clipboard pastes and drops become inspection requests, and model property changes move keyboard
 * focus and scroll position. Zoom is a shared piece of state: a remembered or chosen level is
 * snapped by ZoomLevels, clamped and applied as a layout transform, and each change re-runs the
 * responsive layout. That layout reads the zoom host's width, so every threshold compares against
 * the room the content has at the current zoom. Theme choices go to the optional ThemeService and
 * are raised as an event, and the menu ticks are rebuilt each time the menu opens. Subscriptions
 * made in the constructor, including the static SystemEvents one, are removed on Closed.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using FileScope.Desktop.Controls;
using FileScope.Desktop.Services;
using CommunityToolkit.Mvvm.Input;
using FileScope.Core;
using FileScope.Presentation.ViewModels;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Key = System.Windows.Input.Key;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using Point = System.Windows.Point;
using Thickness = System.Windows.Thickness;
using Window = System.Windows.Window;

namespace FileScope.Desktop;

/// <summary>The single window that puts the question first.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Widths in device-independent units, compared against the zoom host's width: at 700 the
    /// tagline hides (below 760), the badge stays (at least 640), the fields are not compact (at
    /// least 520) and the result stacks (below 1000).
    /// </summary>
    internal const double StackedLayoutWidth = 1000;
    internal const double CompactQuestionWidth = 640;
    internal const double CompactHeaderWidth = 760;
    internal const double CompactFieldsWidth = 520;
    private const double WideAnswerWidth = 420;
    internal const string ZoomTransformKey = "Zoom.Transform";
    internal const string ContrastThemeNote =
        "A Windows contrast theme is on, so FileScope uses its colours. This choice applies when it is turned off.";

    private readonly MainViewModel _viewModel;
    private readonly ThemeService? _theme;
    private readonly StartupOptions _startup;
    /// <summary>
    /// The zoom actually applied, always within ZoomLevels.Minimum and Maximum after ApplyZoom.
    /// </summary>
    private double _zoom;
    /// <summary>
    /// Null means no zoom has been chosen, so the Windows text scale is followed and its changes
    /// are applied.
    /// </summary>
    private double? _zoomPreference;
    /// <summary>
    /// Null until the first layout pass, so the first pass always calls ApplyContentLayout
    /// whichever width it finds.
    /// </summary>
    private bool? _stacked;

    /// <summary>
    /// Pass a theme service for the theme preference to work; zoom is the remembered
    /// zoom preference, if any.
    /// </summary>
    public MainWindow(MainViewModel viewModel, ThemeService? theme = null, StartupOptions? startup = null, double? zoom = null)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        _viewModel = viewModel;
        _theme = theme;
        _startup = startup ?? StartupOptions.Default;
        _zoomPreference = zoom is double remembered ? ZoomLevels.Nearest(remembered) : null;

        InitializeComponent();
        DataContext = viewModel;
        ApplyZoom(_zoomPreference ?? ZoomLevels.WindowsTextScale());
        viewModel.PropertyChanged += OnViewModelPropertyChanged;

        Loaded += OnLoaded;
        SizeChanged += (_, _) => UpdateResponsiveLayout();
        PreviewKeyDown += OnWindowPreviewKeyDown;
        PreviewDragEnter += OnPreviewDragOver;
        PreviewDragOver += OnPreviewDragOver;
        PreviewDragLeave += OnPreviewDragLeave;
        PreviewDrop += OnPreviewDrop;
        Closed += OnClosed;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;

        // A double click or an auto-repeated Return or Space must not start the
        // primary action twice.
        PrimaryButton.PreviewMouseLeftButtonDown += (_, e) => e.Handled |= e.ClickCount > 1;
        // The pattern binds as Key is (Return or Space), so only a repeated Return or Space is
        // swallowed, and |= never clears a handled flag set earlier.
        PrimaryButton.PreviewKeyDown += (_, e) => e.Handled |= e.IsRepeat && e.Key is Key.Return or Key.Space;
    }

    /// <summary>Raised when the user picks a theme from the menu.</summary>
    public event EventHandler<ThemePreference>? ThemePreferenceSelected;

    public MainViewModel ViewModel => _viewModel;

    public double Zoom => _zoom;

    public double? ZoomPreference => _zoomPreference;

    /// <summary>Starts the work the start-up options ask for: a path given at start is inspected.</summary>
    public Task InitializeAsync() => _viewModel.InitializeAsync(_startup);

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _theme?.AttachWindow(this);

        UpdateResponsiveLayout();
        PathBox.Focus();
        // The await runs after focus is placed on the path box, so the box is usable while the
        // startup work proceeds.
        await InitializeAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Awaiting on the UI context means a failed task rethrows on the dispatcher instead of being
    /// dropped unobserved.
    /// </summary>
    private static async void Observe(Task work) => await work.ConfigureAwait(true);

    private void OnClosed(object? sender, EventArgs e)
    {
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        // SystemEvents is static, so this handler would keep the window reachable if it stayed
        // attached.
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these properties change what is shown or enabled, so only they can leave focus on a
        // hidden or disabled element.
        if (e.PropertyName is nameof(MainViewModel.State) or nameof(MainViewModel.Report)
            or nameof(MainViewModel.Steps) or nameof(MainViewModel.Failure) or nameof(MainViewModel.Notice))
        {
            // Delivered after layout, so a button disabled under focus has already given it up.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                (Action)RestoreLostFocus);
            // Only the change into Report scrolls; other states keep the reader's position.
            if (e.PropertyName == nameof(MainViewModel.State) && _viewModel.State == ViewState.Report)
                ContentScroller.ScrollToTop(); // a checked path starts a new report
        }
    }

    /// <summary>
    /// Puts keyboard focus back on the path box, or on the primary button while an
    /// inspection runs, when the state change left it nowhere useful.
    /// </summary>
    internal void RestoreLostFocus()
    {
        // Returns early only when the window is neither active nor holds the keyboard focus, so
        // focus is never pulled from another application.
        if (!IsActive && !IsKeyboardFocusWithin) return;

        var focused = Keyboard.FocusedElement;
        if (focused is DependencyObject dependency
            && PresentationSource.FromDependencyObject(dependency)?.RootVisual is { } root
            && !ReferenceEquals(root, this)) return; // a popup or another window holds the focus

        // Focus already on a visible element inside this window stays where it is.
        if (focused is UIElement { IsVisible: true } element && !ReferenceEquals(element, this)
            && IsAncestorOf(element)) return;

        // While inspecting, the primary button takes focus; otherwise the path box does.
        if (_viewModel.IsInspecting) PrimaryButton.Focus();
        else PathBox.Focus();
    }

    /// <summary>
    /// Ctrl+L and Alt+D go to the path box, Escape stops or clears, Ctrl+C copies the
    /// report, Ctrl+V inspects the clipboard, and Ctrl with plus, minus or 0 zooms.
    /// </summary>
    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var control = Keyboard.Modifiers == ModifierKeys.Control;
        var alt = Keyboard.Modifiers == ModifierKeys.Alt;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // && binds tighter than ||, so this reads as (L with Ctrl only) or (D with Alt only);
        // Ctrl+Shift+L does not match.
        if (key == Key.L && control || key == Key.D && alt)
        {
            PathBox.Focus();
            PathBox.SelectAll();
            e.Handled = true;
        }
        else if (key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
        {
            // Escape belongs to this window only while it owns the keyboard focus,
            // not while a menu or another window has it.
            if (!IsKeyboardFocusInWindowItself()) return;

            // Stopping a running inspection takes precedence; clearing the focused text box is the
            // fallback, and an empty or read-only box leaves Escape unhandled.
            if (_viewModel.StopCommand.CanExecute(null))
            {
                _viewModel.StopCommand.Execute(null);
                e.Handled = true;
            }
            else if (Keyboard.FocusedElement is TextBox box
                && !box.IsReadOnly && box.Text.Length > 0)
            {
                box.Clear();
                e.Handled = true;
            }
        }
        else if (key == Key.C && Keyboard.Modifiers == ModifierKeys.Control && !IsTextSelectionFocused())
        {
            // Selected text keeps its ordinary copy; otherwise the report is copied.
            if (_viewModel.CopyReportCommand.CanExecute(null))
            {
                _viewModel.CopyReportCommand.Execute(null);
                e.Handled = true;
            }
        }
        else if (key == Key.V && Keyboard.Modifiers == ModifierKeys.Control
            && Keyboard.FocusedElement is not TextBox { IsReadOnly: false }
            && PasteFromClipboard())
        {
            e.Handled = true; // a real paste in the path box keeps its characters
        }
        else if (control && (key == Key.OemPlus || key == Key.Add))
        {
            // Larger and Smaller step from the applied zoom, and the result becomes the remembered
            // preference.
            SetZoomPreference(ZoomLevels.Larger(_zoom));
            e.Handled = true;
        }
        else if (control && (key == Key.OemMinus || key == Key.Subtract))
        {
            SetZoomPreference(ZoomLevels.Smaller(_zoom));
            e.Handled = true;
        }
        else if (control && (key == Key.D0 || key == Key.NumPad0))
        {
            ResetZoom();
            e.Handled = true;
        }
    }

    /// <summary>True when nothing has focus or the focus is inside this window itself.</summary>
    private bool IsKeyboardFocusInWindowItself()
    {
        var focused = Keyboard.FocusedElement as DependencyObject;
        // A focused element whose root visual is a popup or another window makes this false.
        return focused is null || PresentationSource.FromDependencyObject(focused)?.RootVisual == this;
    }

    private static bool IsTextSelectionFocused() => Keyboard.FocusedElement is TextBox { SelectionLength: > 0 };

    /// <summary>True when the clipboard held something this window can inspect.</summary>
    internal bool PasteFromClipboard()
    {
        // File lists are tried before text, so a clipboard holding both inspects the files.
        try
        {
            var data = Clipboard.GetDataObject();
            var files = DroppedFiles.Read(data);
            if (files is not null)
            {
                // The call returns true at once; the inspection continues in the background
                // through Observe.
                Observe(_viewModel.InspectDroppedAsync(files));
                return true;
            }

            if (data?.GetDataPresent(DataFormats.UnicodeText) == true
                && data.GetData(DataFormats.UnicodeText) is string text)
            {
                Observe(_viewModel.InspectTextAsync(text));
                return true;
            }
        }
        catch (ExternalException)
        {
            // Another process is holding the clipboard for a moment; a key is not a fault.
        }

        return false;
    }

    /// <summary>Dropping a file produces an inspection, not an execution.</summary>
    private void OnPreviewDragOver(object sender, DragEventArgs e)
    {
        // Peek looks only at the drag data, and the effect set here drives the cursor shown during
        // the drag.
        var kind = DroppedFiles.Peek(e.Data);
        e.Handled = true;
        // For None the overlay is hidden, so a drag that turns unusable midway clears the
        // prompt.
        if (kind == DropKind.None)
        {
            e.Effects = DragDropEffects.None;
            HideDropOverlay();
            return;
        }

        // A virtual item is still refused, and the refusal has to be visible on the way in.
        e.Effects = kind == DropKind.Files ? DragDropEffects.Copy : DragDropEffects.None;
        ShowDropOverlay(kind);
    }

    /// <summary>
    /// DragLeave fires between the window and a child on the same drag, so it is answered
    /// only when the pointer has actually left the window's own area.
    /// </summary>
    private void OnPreviewDragLeave(object sender, DragEventArgs e)
    {
        var position = e.GetPosition(this);
        // The bounds are inclusive, so a pointer at X 0 or at exactly ActualWidth counts as
        // outside and hides the overlay.
        if (position.X <= 0 || position.Y <= 0 || position.X >= ActualWidth || position.Y >= ActualHeight)
            HideDropOverlay();
    }

    private void OnPreviewDrop(object sender, DragEventArgs e)
    {
        var files = DroppedFiles.Read(e.Data);
        // The overlay is hidden before the null check, so a drop of unreadable data still clears
        // it.
        HideDropOverlay();
        e.Handled = true;
        if (files is null) return;

        // An empty list reports None to the source but is still handed to the view model.
        e.Effects = files.Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
        Observe(_viewModel.InspectDroppedAsync(files));
    }

    private void ShowDropOverlay(DropKind kind)
    {
        if (kind == DropKind.VirtualItems)
        {
            DropOverlayText.Text = "These items are not files on disk";
            DropOverlayDetail.Text = "Items inside a ZIP folder, a phone or an e-mail must be copied to a folder first.";
        }
        else
        {
            DropOverlayText.Text = "Drop to inspect the file";
            DropOverlayDetail.Text = "FileScope reads it without running, changing or uploading it. "
                + "With several files, it inspects the first.";
        }

        DropOverlay.Visibility = Visibility.Visible;
    }

    private void HideDropOverlay() => DropOverlay.Visibility = Visibility.Collapsed;

    private void OnMoreButtonClick(object sender, RoutedEventArgs e)
    {
        // The menu lives in window resources, outside the visual tree, so it gets no inherited
        // DataContext and must be given one and a placement target before opening.
        var menu = (ContextMenu)Resources["MoreMenu"];
        UpdateThemeChecks();
        menu.DataContext = DataContext;
        menu.PlacementTarget = MoreButton;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    /// <summary>Ticks the chosen theme and explains when a contrast theme overrides it.</summary>
    private void UpdateThemeChecks()
    {
        var menu = (ContextMenu)Resources["MoreMenu"];
        // Without a theme service the preference reads as System and contrast is false, because a
        // null effective theme never equals HighContrast.
        var preference = _theme?.Preference ?? ThemePreference.System;
        var contrast = _theme?.EffectiveTheme == AppTheme.HighContrast;

        // A group counts as the theme group only when one of its children has a Tag that parses as
        // a ThemePreference, so the header is changed only there.
        foreach (var group in menu.Items.OfType<MenuItem>())
        {
            var holdsThemes = false;
            foreach (var item in group.Items.OfType<MenuItem>())
            {
                if (item.Tag is string tag && Enum.TryParse<ThemePreference>(tag, out var choice))
                {
                    holdsThemes = true;
                    item.IsChecked = choice == preference;
                    // The help text is reset to empty when contrast is off, so a stale note never
                    // stays on the item.
                    AutomationProperties.SetHelpText(item, contrast ? ContrastThemeNote : string.Empty);
                    item.ToolTip = contrast ? ContrastThemeNote : null;
                }
            }

            if (holdsThemes)
                group.Header = contrast ? "_Theme (a Windows contrast theme is on)" : "_Theme";
        }
    }

    private void OnThemeMenuClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem item && item.Tag is string tag
            && Enum.TryParse<ThemePreference>(tag, out var choice))
        {
            _theme?.SetPreference(choice);
            ThemePreferenceSelected?.Invoke(this, choice);
        }

        // Runs even when the click did not parse, so the ticks always match the current
        // preference.
        UpdateThemeChecks();
    }

    private void OnZoomInClick(object sender, RoutedEventArgs e) => SetZoomPreference(ZoomLevels.Larger(_zoom));

    private void OnZoomOutClick(object sender, RoutedEventArgs e) => SetZoomPreference(ZoomLevels.Smaller(_zoom));

    private void OnZoomResetClick(object sender, RoutedEventArgs e) => ResetZoom();

    private void OnAboutClick(object sender, RoutedEventArgs e) => ShowAbout(false);

    private void OnKeyboardShortcutsClick(object sender, RoutedEventArgs e) => ShowAbout(true);

    private void ShowAbout(bool scrollToShortcuts)
    {
        // The about window starts at the current zoom and is shown modally, owned by this window.
        var about = new AboutWindow(scrollToShortcuts, _zoom) { Owner = this };
        _theme?.AttachWindow(about);
        about.ShowDialog();
    }

    internal void SetZoomPreference(double zoom)
    {
        // A chosen zoom is snapped before it is applied, so the stored preference is always a
        // known level.
        _zoomPreference = ZoomLevels.Nearest(zoom);
        ApplyZoom(_zoomPreference.Value);
    }

    /// <summary>Forget the chosen zoom and follow the Windows text size again.</summary>
    internal void ResetZoom()
    {
        // Clearing the preference lets OnUserPreferenceChanged apply later changes to the Windows
        // text size.
        _zoomPreference = null;
        ApplyZoom(ZoomLevels.WindowsTextScale());
    }

    private void ApplyZoom(double zoom)
    {
        _zoom = Math.Clamp(zoom, ZoomLevels.Minimum, ZoomLevels.Maximum);
        var transform = new ScaleTransform(_zoom, _zoom);
        // A zoom within 0.001 of 1, such as 1.0004, uses Transform.Identity, so content is not
        // scaled by a near-1 factor.
        ZoomHost.LayoutTransform = Math.Abs(_zoom - 1) < 0.001 ? Transform.Identity : transform;
        // The scaled transform is stored under ZoomTransformKey even when the host uses Identity,
        // so anything resolving that key sees the current zoom.
        if (Application.Current is { } application)
            application.Resources[ZoomTransformKey] = transform;
        UpdateResponsiveLayout();
    }

    private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // A change of the Windows text size only matters while no zoom has been chosen.
        if (e.Category is UserPreferenceCategory.Accessibility or UserPreferenceCategory.General)
        {
            // The SystemEvents event can arrive on another thread, so the work is queued onto the
            // dispatcher; IsLoaded keeps it off before the window has loaded.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_zoomPreference is null && IsLoaded)
                    ApplyZoom(ZoomLevels.WindowsTextScale());
            }));
        }
    }

    /// <summary>
    /// Zero until the window has been laid out, which makes UpdateResponsiveLayout a no-op at that
    /// point.
    /// </summary>
    private double ContentWidth => ActualWidth > 0 ? ZoomHost.ActualWidth : 0;

    internal void UpdateResponsiveLayout()
    {
        // Forces a measure so the widths read below reflect the new zoom or size, not the previous
        // pass.
        ZoomHost.UpdateLayout();
        // The zoom host is measured inside its zoom transform, so every threshold
        // describes the room the content has at the current zoom.
        var contentWidth = ContentWidth;
        if (contentWidth <= 0) return;

        Tagline.Visibility = contentWidth >= CompactHeaderWidth ? Visibility.Visible : Visibility.Collapsed;
        TrustBadge.Visibility = contentWidth >= CompactQuestionWidth ? Visibility.Visible : Visibility.Collapsed;

        // Narrow windows put the same two buttons under the path box.
        var actionsStack = contentWidth < CompactQuestionWidth;
        // Below 640 the buttons move to row 2 under the box, spanning both columns, and the box
        // widens across the column the buttons gave up.
        Grid.SetRow(ActionButtons, actionsStack ? 2 : 1);
        Grid.SetColumn(ActionButtons, actionsStack ? 0 : 1);
        Grid.SetColumnSpan(ActionButtons, actionsStack ? 2 : 1);
        ActionButtons.Margin = actionsStack ? new Thickness(0, 8, 0, -8) : new Thickness(8, 0, 0, 0);
        BrowseButton.Margin = actionsStack ? new Thickness(0, 0, 8, 8) : new Thickness(0, 0, 8, 0);
        PrimaryButton.Margin = actionsStack ? new Thickness(0, 0, 0, 8) : new Thickness(0);
        ActionButtons.HorizontalAlignment = actionsStack ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
        Grid.SetColumnSpan(PathBox, actionsStack ? 2 : 1);

        // The compact flag on the content grid is set below 520 and cleared at or above it.
        LayoutAssist.SetCompact(ContentGrid, contentWidth < CompactFieldsWidth);

        var stacked = contentWidth < StackedLayoutWidth;
        // The columns are rebuilt only when the layout crosses 1000, not on every resize.
        if (_stacked != stacked)
        {
            _stacked = stacked;
            ApplyContentLayout(stacked);
        }
    }

    private void ApplyContentLayout(bool stacked)
    {
        // Stacked puts the answer in a full-width star column, collapses the gap and path columns,
        // and moves the path panel to row 2 under it, 28 units below.
        if (stacked)
        {
            AnswerColumn.Width = new GridLength(1, GridUnitType.Star);
            GapColumn.Width = new GridLength(0);
            PathColumn.Width = new GridLength(0);
            GapRow.Height = new GridLength(28);
            Grid.SetRow(PathPanel, 2);
            Grid.SetColumn(PathPanel, 0);
        }
        else
        {
            // Wide keeps the answer at a fixed 420 with a 32-unit gap and gives the path panel the
            // remaining star width in column 2, beside the answer.
            AnswerColumn.Width = new GridLength(WideAnswerWidth);
            GapColumn.Width = new GridLength(32);
            PathColumn.Width = new GridLength(1, GridUnitType.Star);
            GapRow.Height = new GridLength(0);
            Grid.SetRow(PathPanel, 0);
            Grid.SetColumn(PathPanel, 2);
        }
    }

    /// <summary>
    /// False both when wide and before the first layout pass.
    /// </summary>
    internal bool IsStacked => _stacked == true;
}
