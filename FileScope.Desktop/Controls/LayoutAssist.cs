/*
 * One inherited attached property, Compact, that the window sets on its content grid when the
 * room at the current zoom is narrow. It is inherited, so every element inside the grid reads the
 * same flag, and styles and templates there can trigger on it; like TextBoxAssist's properties,
 * it has no change callback and does nothing on its own.
 */
using System;
using System.Windows;

namespace FileScope.Desktop.Controls;

/// <summary>Layout flags that flow down the element tree.</summary>
public static class LayoutAssist
{
    /// <summary>Defaults to false: the roomy layout.</summary>
    public static readonly DependencyProperty CompactProperty =
        DependencyProperty.RegisterAttached("Compact", typeof(bool), typeof(LayoutAssist),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetCompact(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(CompactProperty);
    }

    public static void SetCompact(DependencyObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(CompactProperty, value);
    }
}
