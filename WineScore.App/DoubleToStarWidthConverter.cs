/*
 * Turns a bound double into a proportional grid width for one-way bindings, since ConvertBack
 * throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WineScore.App;

public class DoubleToStarWidthConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-doubles, null, zero, negatives and NaN all give 0, which collapses the column. For
        // example, 2.5 becomes 2.5*.
        double d = value is double x && x > 0 ? x : 0;
        return new GridLength(d, GridUnitType.Star);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
