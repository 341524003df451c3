/*
 * Turns a table colour category into its Czech label for display. White and Red get their own
 * word, any other category gets the label for a free table, and a non-category value gets an empty
 * string.
 */
using System.Globalization;
using System.Windows.Data;
using WineScore.Data.Entities;

namespace WineScore.App;

/// <summary>Převod barevné kategorie stolu na české vysvětlivky „Bílý / Červený / Volný".</summary>
public class TableColorCategoryToLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is TableColorCategory cc
            ? cc switch
            {
                TableColorCategory.White => "Bílý",
                TableColorCategory.Red => "Červený",
                _ => "Volný"
            }
            : string.Empty;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
