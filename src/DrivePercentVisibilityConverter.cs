/*
 * Shows a bound element only when a drive percent reaches a minimum percent. Both come from the
 * binding's values array and count as 0 when missing or not a double. For example, [12.5, 20]
 * gives Collapsed and [20, 20] gives Visible.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FSFreeSize;

[ValueConversion(typeof(double), typeof(Visibility))]
public sealed class DrivePercentVisibilityConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        double drivePercent = values.Length > 0 && values[0] is double driveValue ? driveValue : 0;
        double minimumPercent = values.Length > 1 && values[1] is double minimumValue ? minimumValue : 0;
        const double epsilon = 1e-7;
        // The epsilon lets a folder whose drive percent equals the minimum still match despite
        // floating-point rounding.
        return drivePercent + epsilon >= minimumPercent ? Visibility.Visible : Visibility.Collapsed;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
}
