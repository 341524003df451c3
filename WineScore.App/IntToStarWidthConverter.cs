/*
 * Integer counterpart of DoubleToStarWidthConverter, usable only in one-way bindings because
 * ConvertBack throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WineScore.App;

/// <summary>Převede kladný počet na „*“ šířku sloupce gridu.</summary>
public class IntToStarWidthConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A boxed long, a string, null or any value of 0 or less gives 0*. For example, 3 becomes
        // 3*.
        int n = value is int x && x > 0 ? x : 0;
        return new GridLength(n, GridUnitType.Star);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
