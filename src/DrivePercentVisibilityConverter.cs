using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FSFreeSize;

[ValueConversion(typeof(double), typeof(Visibility))]
public sealed class DrivePercentVisibilityConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Missing or non-double values count as 0, so an empty binding makes a 0 >= 0 comparison
        // and shows the element.
        double usedPercent = values.Length > 0 && values[0] is double usedValue ? usedValue : 0;
        double maximumPercent = values.Length > 1 && values[1] is double maximumValue ? maximumValue : 0;
        const double epsilon = 1e-7;
        // The epsilon lets a drive whose used percent equals the maximum still match despite
        // floating-point rounding.
        return usedPercent + epsilon >= maximumPercent ? Visibility.Visible : Visibility.Collapsed;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
}
