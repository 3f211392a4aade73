/*
 * Attached properties store four per-TextBox settings (placeholder text, a glyph string, an error
 * flag and a clear-button flag) for templates and styles to read; none has a change callback, so
 * setting them does nothing on its own. The static constructor adds one class-wide command binding
 * so that ClearCommand, raised from inside any TextBox, reaches OnCanClear and OnClear. That
 * binding exists only once the type is initialized, which happens on first use of any of its
 * static members, such as ClearCommand or a property from markup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FileScope.Desktop.Controls;

/// <summary>
/// Attached properties that turn a plain <see cref="TextBox"/> into a styled
/// input: placeholder text, a leading glyph, an error outline and a
/// one-click clear button.
/// </summary>
public static class TextBoxAssist
{
    /// <summary>
    /// Defaults to null, meaning no placeholder.
    /// </summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(TextBoxAssist),
            new FrameworkPropertyMetadata(null));

    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.RegisterAttached("Glyph", typeof(string), typeof(TextBoxAssist),
            new FrameworkPropertyMetadata(null));

    public static readonly DependencyProperty HasErrorProperty =
        DependencyProperty.RegisterAttached("HasError", typeof(bool), typeof(TextBoxAssist),
            new FrameworkPropertyMetadata(false));

    public static readonly DependencyProperty ShowClearButtonProperty =
        DependencyProperty.RegisterAttached("ShowClearButton", typeof(bool), typeof(TextBoxAssist),
            new FrameworkPropertyMetadata(false));

    /// <summary>
    /// Has no key gesture; it runs only when something invokes it and the command routes to a
    /// TextBox.
    /// </summary>
    public static readonly RoutedUICommand ClearCommand = new("Clear", "Clear", typeof(TextBoxAssist));

    static TextBoxAssist()
    {
        // Bound to typeof(TextBox), so it covers every TextBox and subclass, even ones that never
        // set ShowClearButton.
        CommandManager.RegisterClassCommandBinding(
            typeof(TextBox),
            new CommandBinding(ClearCommand, OnClear, OnCanClear));
    }

    public static string? GetPlaceholder(DependencyObject element)
    {
        // Every accessor throws ArgumentNullException for a null element instead of failing inside
        // GetValue.
        ArgumentNullException.ThrowIfNull(element);
        return (string?)element.GetValue(PlaceholderProperty);
    }

    public static void SetPlaceholder(DependencyObject element, string? value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(PlaceholderProperty, value);
    }

    public static string? GetGlyph(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (string?)element.GetValue(GlyphProperty);
    }

    public static void SetGlyph(DependencyObject element, string? value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(GlyphProperty, value);
    }

    public static bool GetHasError(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(HasErrorProperty);
    }

    public static void SetHasError(DependencyObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(HasErrorProperty, value);
    }

    public static bool GetShowClearButton(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(ShowClearButtonProperty);
    }

    public static void SetShowClearButton(DependencyObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(ShowClearButtonProperty, value);
    }

    private static void OnCanClear(object sender, CanExecuteRoutedEventArgs e)
    {
        // Examples: a read-only box holding "abc" gives false, an editable empty box gives false,
        // and an editable box holding "abc" gives true.
        e.CanExecute = sender is TextBox { IsReadOnly: false, Text.Length: > 0 };
        // Marking the query handled stops it from bubbling to outer bindings.
        e.Handled = true;
    }

    private static void OnClear(object sender, ExecutedRoutedEventArgs e)
    {
        // If the sender is not a TextBox, the event stays unhandled and keeps routing.
        if (sender is TextBox textBox)
        {
            textBox.Clear();
            // Moves keyboard focus back to the box so typing can resume right after clearing.
            textBox.Focus();
            e.Handled = true;
        }
    }
}
