/*
 * Narrows the name column as tree depth grows: the base width comes from the parameter as an
 * invariant-culture number, defaulting to 300, minus 19 per level, with a floor of 60. For
 * example, depth 5 gives 300 - 95 = 205, and depth 14 gives 34, raised to 60.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FSFreeSize;

public sealed class TreeDepthToNameColumnWidthConverter : IValueConverter
{
    private const double IndentPerLevel = 19;
    private const double MinimumWidth = 60;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        int depth = value is int intValue ? intValue : 0;
        double baseWidth = parameter is string text && double.TryParse(
            text,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out double width) ? width : 300;
        return new GridLength(Math.Max(MinimumWidth, baseWidth - depth * IndentPerLevel));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
}
