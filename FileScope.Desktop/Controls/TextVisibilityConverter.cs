/*
 * Shows an element only while the text it shows is there: for the view model's optional texts
 * (the path's reveal, the notice, the transient message), which are null when there is nothing
 * to say.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FileScope.Desktop.Controls;

/// <summary>Collapsed for a null or empty string, Visible otherwise.</summary>
public sealed class TextVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
