/*
 * Turns any bound value, null included, into an empty string; converting back throws
 * NotSupportedException.
 */
using System.Globalization;
using System.Windows.Data;

namespace WineScore.App;

public class BlankValueConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => string.Empty;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
