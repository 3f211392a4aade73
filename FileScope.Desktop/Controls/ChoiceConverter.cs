/*
 * Picks one of two bound values by a bound flag: the primary button's text and command, Stop
 * while a run is in flight and Inspect otherwise. A Style with a trigger would do the same, but a
 * Style set on the button takes the place of the theme's own button style.
 */
using System.Globalization;
using System.Windows.Data;

namespace FileScope.Desktop.Controls;

/// <summary>The second value while the first is true, the third otherwise.</summary>
public sealed class ChoiceConverter : IMultiValueConverter
{
    public object? Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture) =>
        values[0] is true ? values[1] : values[2];

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
