/*
 * Supplies two one-way converters from boolean to color and a two-way boolean inverter for
 * bindings.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace DalroTo.Converters;

public sealed class BoolToAccentBg : IValueConverter
{
    /// <summary>
    /// Only a boxed true selects the accent color; false, null or any non-bool value gives
    /// transparent.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Color.FromArgb("#C2410C") : Colors.Transparent;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class BoolToOnOffText : IValueConverter
{
    /// <summary>
    /// Returns a Color, not a string: white for true and a fixed grey for anything else.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Color.FromArgb("#FFFFFF") : Color.FromArgb("#83828B");

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class InvertBool : IValueConverter
{
    /// <summary>
    /// Null and non-bool values count as false and become true. The same rule in both directions
    /// lets it serve two-way bindings.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is true);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is true);
}
