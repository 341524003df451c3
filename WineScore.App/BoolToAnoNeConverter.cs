/*
 * Shows a bool as "Ano" or "Ne" and any other value, null included, as an empty string; one-way
 * only.
 */
using System.Globalization;
using System.Windows.Data;

namespace WineScore.App;

public class BoolToAnoNeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is bool b ? (b ? "Ano" : "Ne") : string.Empty;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
