/*
 * Shows an element only when the bound value is not true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NovelistAI.App.Converters;

/// <summary>布尔值反转为 Visibility 转换器：true -> Collapsed，false -> Visible</summary>
public class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Only Visible maps back to false; Hidden, Collapsed or a non-Visibility value all give true.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not Visibility v || v != Visibility.Visible;
}
