/*
 * Shows a panel only while the view model's State is the one the panel belongs to: the binding
 * gives MainViewModel.State and the converter parameter names the panel's ViewState.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using FileScope.Presentation.ViewModels;

namespace FileScope.Desktop.Controls;

/// <summary>Visible when the bound <see cref="ViewState"/> equals the parameter, Collapsed otherwise.</summary>
public sealed class ViewStateVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is ViewState state && parameter is ViewState shown && state == shown
            ? Visibility.Visible
            : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
